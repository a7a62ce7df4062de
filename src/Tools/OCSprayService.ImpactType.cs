/*
 * Declares a private nested enum with two impact kinds, Body (0) and Face (1).
 */
#nullable disable

namespace PatrolSuite.Tools
{
	public sealed partial class OCSprayService
	{
		private enum SprayImpactType
		{
			Body = 0,
			Face = 1
		}
	}
}
