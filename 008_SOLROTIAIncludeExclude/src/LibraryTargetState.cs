/*
 * Holds the name of a library target, set once at construction and read-only afterward.
 */
namespace SOLROTIA.IncludeExclude
{
    public class LibraryTargetState
    {
        public string LibraryName { get; private set; }

        public LibraryTargetState(string libraryName)
        {
            LibraryName = libraryName;
        }
    }
}
