/*
 * Declares the four methods COM clients call on the class, each bound to a fixed dispatch ID.
 */
using System.Runtime.InteropServices;

namespace DorreZo
{
	[GuidAttribute("4BE99B2C-B135-477b-8137-7310C7E1A465")]
	public interface SelnovikMTCInterface
	{
		[DispId(1)]
		void initDll();
		[DispId(2)]
		void WriteOnly(string msg);
		[DispId(3)]
		string ReadSync();
		[DispId(4)]
		int FindTheUniversalControl(int ID);
	}
}
