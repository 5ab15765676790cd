/*
 * Five sequential action codes from 0 to 4. They are not bit flags.
 */
namespace SolmeRen
{
	internal enum StateAction
	{
		Ignore = 0x00000000,
		Verify = 0x00000001,
		Close = 0x00000002,
		AutoCache = 0x00000003,
		AutoCacheFlush = 0x00000004
	}
}
