// Stands in for the Dataverse platform as a command-line host; it is no part of the plug-ins. It
// reads commands from a file or standard input, one a line, runs them as the user "me" through the
// platform and prints what each did.
using Dataverse;

var platform = new Platform();
using var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
new Host(platform, Console.Out).Run(input);
