using System;
using System.IO;
using System.Linq;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Common.Threading;
using SOLROTIA.IncludeExclude;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// What the desktop client (003) does through the engine: a library chosen in the backup
    /// selector is listed by name, and its folders go into the service's scan.
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void ALibraryChosenForBackupBringsItsFoldersIntoTheScanUntilItIsExcluded()
        {
            TestLog.Ensure();
            string library = "Lib" + Guid.NewGuid().ToString("N");
            string folder = "/tmp/library-" + Guid.NewGuid().ToString("N");
            string description = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Libraries", library + ".library-ms");
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "/letter.txt", "a file of the library's folder");
            Directory.CreateDirectory(Path.GetDirectoryName(description));
            File.WriteAllText(description, "<libraryDescription xmlns=\"http://schemas.microsoft.com/windows/2009/library\"><searchConnectorDescriptionList>" +
                "<searchConnectorDescription><simpleLocation><url>C:" + folder.Replace('/', '\\') + "</url></simpleLocation></searchConnectorDescription>" +
                "</searchConnectorDescriptionList></libraryDescription>");
            string file = "C:" + folder.Replace('/', '\\') + @"\letter.txt";
            try
            {
                DataFileHelper.Include(new LibraryTargetState(library));
                Assert.True(new LibraryInclusionStateHelper().IsIncluded(library));
                Assert.False(new LibraryInclusionStateHelper().IsIncluded("Other" + library));
                Assert.Contains(file, new NewFileScanList(new OperationCanceller()).Select(scanned => scanned.Key));

                DataFileHelper.Exclude(new LibraryTargetState(library));
                Assert.False(new LibraryInclusionStateHelper().IsIncluded(library));
                Assert.DoesNotContain(file, new NewFileScanList(new OperationCanceller()).Select(scanned => scanned.Key));
            }
            finally
            {
                DataFileHelper.Exclude(new LibraryTargetState(library));
                File.Delete(description);
                Directory.Delete(folder, true);
            }
        }
    }
}
