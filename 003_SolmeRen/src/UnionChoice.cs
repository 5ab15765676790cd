/*
 * Union choice codes that start at 1; zero is not a member.
 */
namespace SolmeRen
{
	internal enum UnionChoice
	{
		File = 1,
		Catalog,
		Blob,
		Signer,
		Cert
	}
}
