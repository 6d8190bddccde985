using System.Runtime.InteropServices;

namespace DorreZo
{
	/// <summary>
	/// Event source interface of the COM class GlobCom; GlobCom raises no event, so it has no members.
	/// </summary>
	[GuidAttribute("6CEC3E60-8BAE-4273-99DF-6AFB03D20FB3")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface SelnovikMTCEvents
	{
	}
}
