// Stand-in for installutil.exe and iprocsvr.exe, outside programs that this project does not hold.
// It does none of their work: it appends its own file name and its arguments, as one line, to
// standin.log in its working directory.
using System;
using System.IO;

internal class StandIn
{
	static void Main(string[] args)
	{
		string name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
		File.AppendAllText("standin.log", name + " " + string.Join(" ", args) + Environment.NewLine);
	}
}
