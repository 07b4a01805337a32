// The start of the app on the phone platform stand-in: a console program that starts the stand-in
// servers, creates App and lets a person use its screens with typed commands.
using System.Collections.Concurrent;
using Quavodor.Stubs.Host;

var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json");
var csvFolder = Path.Combine(Path.GetTempPath(), "quavodor-csv");
var dialogs = new ConcurrentQueue<Dialog>();
var output = new object();
void Print(string text)
{
    lock (output)
        Console.WriteLine(text);
}

var platform = PhonePlatform.Start(dataFile, csvFolder);
platform.Output = Print;
platform.OnDialog = dialog =>
{
    dialogs.Enqueue(dialog);
    Print(dialog.ToString());
};
Print("Stand-in servers at " + platform.Servers.BaseAddress + " with " + dataFile);
Print("CSV files are saved in " + csvFolder);
Print("Commands: tab NAME, type N TEXT, tap N, show, quit. An alert or prompt is answered by the next line.");
platform.StartApp();
Print(platform.Screen.Render());

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (dialogs.TryDequeue(out var dialog))
        dialog.Answer(line);
    else if (!platform.Screen.Execute(line))
    {
        Print("Commands: tab NAME, type N TEXT, tap N, show, quit");
        continue;
    }
    // Lets the app answer the command before the screen is shown again.
    await Task.Delay(500);
    if (dialogs.IsEmpty)
        Print(platform.Screen.Render());
}
Environment.Exit(0);
