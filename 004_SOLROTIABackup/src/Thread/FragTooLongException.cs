/*
 * An exception type that adds no members of its own.
 */
namespace SOLROTIA.Backup.Thread
{
    class FragTooLongException:System.Exception
    {
    }
}
