using System;
using DorreZo;

namespace DorreZoExample
{
	/// <summary>
	/// A caller of DorreZo: the first argument is the unit's ID, the others are commands.
	/// </summary>
	internal static class Program
	{
		private static void Main(string[] args)
		{
			SelnovikMTCInterface mtc = new GlobCom();
			Console.WriteLine("FindTheUniversalControl: " + mtc.FindTheUniversalControl(int.Parse(args[0])));
			mtc.initDll();
			for (int i = 1; i < args.Length; i++)
			{
				mtc.WriteOnly(args[i]);
				Console.WriteLine(args[i] + ": " + mtc.ReadSync());
			}
		}
	}
}
