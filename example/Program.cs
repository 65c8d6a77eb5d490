using System;
using System.IO;

namespace VCDiff.Example
{
	/// <summary>
	/// create TARGET DELTA [SOURCE] writes the delta of TARGET (against SOURCE);
	/// apply DELTA OUTPUT [SOURCE] rebuilds the target into OUTPUT and prints its CRC-32
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 3 || (args[0] != "create" && args[0] != "apply"))
			{
				Console.Error.WriteLine("usage: create TARGET DELTA [SOURCE] | apply DELTA OUTPUT [SOURCE]");
				return 2;
			}
			VCDiff diff = new VCDiff();
			using FileStream source = args.Length > 3 ? File.OpenRead(args[3]) : null;
			if (source != null)
				diff.SetSource(source);
			bool create = args[0] == "create";
			using FileStream input = File.OpenRead(args[1]);
			using FileStream output = File.Create(args[2]);
			diff.SetTarget(create ? input : output);
			diff.SetDelta(create ? output : input);
			if (!(create ? diff.Create() : diff.Apply()))
			{
				Console.Error.WriteLine(diff.ErrorMessage);
				return 1;
			}
			if (!create)
				Console.WriteLine("{0:x8}", diff.TargetCRC);
			return 0;
		}
	}
}
