/*
 * Revocation scope: None is zero, and WholeChain is bit one.
 */
namespace SolmeRen
{
	internal enum RevocationCheckFlags
	{
		None = 0x00000000,
		WholeChain = 0x00000001
	}
}
