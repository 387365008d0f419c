/*
 * Checks that VerifyFiles returns just the failing entries, in list order: one with no file, one
 * of another length, and one of the right length with another hash. The bcd entry must pass, so
 * its listed hash has to match the file's content.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class FileHelperTests : FreshDirectory
    {
        [Fact]
        public void VerifyFilesReturnsMissingResizedAndChangedFiles()
        {
            WriteFile(@"T:\boot\bcd", "bcd");
            WriteFile(@"T:\boot\grown", "grown");
            WriteFile(@"T:\boot\changed", "abc");
            // grown holds 5 bytes against an expected 3 and has no hash, so only the length check
            // fails it. For missing, the existence check short-circuits before length or hash are
            // read.
            List<FileProp> expected = new List<FileProp>
            {
                new FileProp { FullFileName = @"boot\bcd", Length = 3, Sha256Hash = "A6B0F90D2AC2B8D1F250C687301AEF132049E9016DF936680E81FA7BC7D81D70" },
                new FileProp { FullFileName = @"boot\grown", Length = 3, Sha256Hash = "" },
                new FileProp { FullFileName = @"boot\missing", Length = 0, Sha256Hash = "" },
                // SHA-256 of "abd": same length as the file's "abc", other content.
                new FileProp { FullFileName = @"boot\changed", Length = 3, Sha256Hash = "a52d159f262b2c6ddb724a61840befc36eb30c88877a4030b65cbe86298449c9" },
            };

            // rootDir T:\ with an empty subDir puts each entry directly under T:\, for example
            // T:\boot\bcd.
            List<FileProp> failed = new FileHelper().VerifyFiles(expected, @"T:\", "");

            Assert.Equal(new[] { @"boot\grown", @"boot\missing", @"boot\changed" }, failed.Select(file => file.FullFileName));
        }
    }
}
