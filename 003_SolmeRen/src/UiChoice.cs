/*
 * UI choice codes that start at 1, so zero matches no member.
 */
namespace SolmeRen
{
	internal enum UiChoice
	{
		All = 1,
		NoUI,
		NoBad,
		NoGood
	}
}
