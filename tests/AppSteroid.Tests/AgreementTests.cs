/*
 * Checks the two agreement parsers and the rule for asking the user to decide. Each ParseJson call
 * gives back either a model with a null error, or null with the Error filled in. A server "error"
 * object passes its code and detail through, while a wrongly typed field, an unknown status word
 * or text that is not JSON becomes InvalidJson.
 */
using System.Collections.Generic;
using Cyvanix.AppSteroid;
using Cyvanix.AppSteroid.Models;
using Xunit;

namespace AppSteroid.Tests
{
    public class AgreementTests
    {
        [Fact]
        public void UserAgreement_ParseJson_ReadsTheTextOrTheError()
        {
            Error error;
            UserAgreement agreement = UserAgreement.ParseJson("{\"text\":\"Terms\",\"updated_at\":\"2026-01-02T03:04:05Z\"}", out error);
            Assert.Null(error);
            // One tuple compares the text and the year read from the ISO timestamp.
            Assert.Equal(("Terms", 2026), (agreement.Text, agreement.UpdatedAt.Year));
            Assert.Null(UserAgreement.ParseJson("{\"error\":{\"code\":404,\"detail\":\"none\"}}", out error));
            Assert.Equal((404, "none"), (error.Code, error.Detail));
            // A number where a string is expected counts as invalid JSON, not as an empty text.
            Assert.Null(UserAgreement.ParseJson("{\"text\":1}", out error));
            Assert.Equal((int)Error.ErrorCode.InvalidJson, error.Code);
            Assert.Null(UserAgreement.ParseJson("no json", out error));
            Assert.Equal((int)Error.ErrorCode.InvalidJson, error.Code);
        }

        [Fact]
        public void UserAgreementStatus_ParseJson_ReadsTheDecisionOrTheError()
        {
            Error error;
            UserAgreementStatus status = UserAgreementStatus.ParseJson("{\"status\":\"ACCEPTED\",\"updated\":true}", out error);
            Assert.Equal((UserAgreementStatus.Status.Accepted, true), (status.State.Value, status.Updated));
            // A null status still parses to an object whose State is null, which is not an error.
            Assert.Null(UserAgreementStatus.ParseJson("{\"status\":null}", out error).State);
            // "maybe" names no Status value, so parsing fails; "ACCEPTED" and "accepted" both
            // parse.
            Assert.Null(UserAgreementStatus.ParseJson("{\"status\":\"maybe\"}", out error));
            Assert.Equal((int)Error.ErrorCode.InvalidJson, error.Code);
            Assert.Null(UserAgreementStatus.ParseJson("{\"error\":{\"code\":401,\"detail\":\"no\"}}", out error));
            Assert.Equal(401, error.Code);
        }

        [Fact]
        public void ValidateUserAgreement_RaisesTheEventOnlyWhenTheUserMustDecide()
        {
            List<string> raised = new List<string>();
            // A null State prints as nothing, so the undecided case is recorded as "/False".
            System.Action<UserAgreementStatus> handler = status => raised.Add(status.State + "/" + status.Updated);
            FASEvent.OnUserAgreementRequired += handler;
            Error error;
            // The expected result shows that only an accepted status that has not been updated
            // raises no event.
            foreach (string json in new[] { "{\"status\":\"accepted\"}", "{\"status\":null}", "{\"status\":\"declined\"}", "{\"status\":\"accepted\",\"updated\":true}" })
            {
                FASEvent.ValidateUserAgreement(UserAgreementStatus.ParseJson(json, out error));
            }
            // A null status must neither throw nor raise the event.
            FASEvent.ValidateUserAgreement(null);
            // The event is static, so the handler is removed to keep it from seeing later tests.
            FASEvent.OnUserAgreementRequired -= handler;
            Assert.Equal(new[] { "/False", "Declined/False", "Accepted/True" }, raised);
        }
    }
}
