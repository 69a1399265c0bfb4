// The start: the host runs the plug-in, one frame per argument, and prints what happens.
// dotnet run --project example -- H DownArrow Return Return wait:10 fire
CoopBot.Example.Host host = new CoopBot.Example.Host();
foreach (string step in args)
{
    host.Step(step);
}
host.Print("end");
