// Stand-in for the game MelleNo.exe, which this project does not hold: each start appends
// its command line to launched.txt in its working folder, then it exits.
System.IO.File.AppendAllText("launched.txt", System.Environment.CommandLine + System.Environment.NewLine);
