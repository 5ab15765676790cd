/*
 * Two-member enum naming an allocation method: HGlobal or CoTaskMem.
 */
namespace SolmeRen
{
	internal enum AllocMethod
	{
		HGlobal,
		CoTaskMem
	}
}
