/*
 * Two contexts, Execute or Install. Execute is zero and the default.
 */
namespace SolmeRen
{
	internal enum UIContext
	{
		Execute,
		Install
	}
}
