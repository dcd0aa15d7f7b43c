// Stand-in for two attributes of .NET Framework's Microsoft.VisualC, which .NET lacks.
namespace Microsoft.VisualC
{
	internal sealed class MiscellaneousBitsAttribute : System.Attribute
	{
		public MiscellaneousBitsAttribute(int miscellaneousBits)
		{
		}
	}
	internal sealed class DebugInfoInPDBAttribute : System.Attribute
	{
	}
}
