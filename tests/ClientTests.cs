using System;
using SOLROTIA.IncludeExclude;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// What the desktop client (003) does through the engine: a library chosen in the backup
    /// selector is listed by name and read back by the library inclusion helper.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void ALibraryChosenForBackupIsIncludedUntilItIsExcluded()
        {
            TestLog.Ensure();
            string library = "Lib" + Guid.NewGuid().ToString("N");
            try
            {
                DataFileHelper.Include(new LibraryTargetState(library));
                Assert.True(new LibraryInclusionStateHelper().IsIncluded(library));
                Assert.False(new LibraryInclusionStateHelper().IsIncluded("Other" + library));
            }
            finally
            {
                DataFileHelper.Exclude(new LibraryTargetState(library));
            }
            Assert.False(new LibraryInclusionStateHelper().IsIncluded(library));
        }
    }
}
