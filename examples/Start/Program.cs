// The start: does the host's part that Unity and the game's first scene would do (the settings
// set as in the inspector, the scene object with the FAS component, the player loop), while a
// short game script signs up, or re-logs in with the saved user, logs in and prints the account.
// Usage: dotnet run --project examples/Start -- http://127.0.0.1:5080/
using System;
using System.Threading;
using Cyvanix.AppSteroid;
using Cyvanix.AppSteroid.Models;
using UnityEngine;

FASConfig.Instance.appId = "example-app";
FASConfig.Instance.environment = "development";
FASConfig.Instance.logLevel = FASConfig.LogLevels.Debug;
if (args.Length > 0) FASConfig.Instance.serverUrl = args[0];
new GameObject("FAS").AddComponent<FAS>();

bool quit = false;
FASEvent.OnUserAgreementRequired += status => Console.WriteLine("The user agreement waits for the user's decision.");

void Quit(Error error)
{
    Console.Error.WriteLine(error);
    Environment.ExitCode = 1;
    quit = true;
}

void LogIn(bool signUpOnFailure) => FASUser.LogIn(error =>
{
    if (error != null)
    {
        if (signUpOnFailure) SignUp(); else Quit(error);
        return;
    }
    FASUser.GetAccount((user, accountError) =>
    {
        if (accountError != null) { Quit(accountError); return; }
        Console.WriteLine("Account: id=" + user.Id + " name=" + user.Name + " description=" + user.Description);
        quit = true;
    });
});

void SignUp() => FASUser.SignUp("Example player", "Signed up by the example", (user, error) =>
{
    if (error != null) Quit(error); else LogIn(false);
});

// The saved user may be gone from a restarted backend: then a new one signs up.
if (FASUser.LoadSignedUpUsers().Count > 0) LogIn(true); else SignUp();
while (!quit)
{
    PlayerLoop.RunFrame();
    Thread.Sleep(10);
}
