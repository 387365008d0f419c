/*
 * Checks SecurityUtils.ValidateCertificate against executables that the shared SignedFiles fixture
 * builds once for the class. Files that are unsigned, changed after signing, signed for another
 * subject or signed under an untrusted root are refused. Passing true selects the Microsoft patch
 * case, which accepts the unchanged Microsoft-signed file under the trusted root.
 */
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class SecurityUtilsTests : IClassFixture<SignedFiles>
    {
        /// <summary>
        /// xUnit builds this fixture once for the whole class and disposes it afterwards, so the
        /// test root stays trusted throughout.
        /// </summary>
        private readonly SignedFiles _files;

        public SecurityUtilsTests(SignedFiles files)
        {
            _files = files;
        }

        [Fact]
        public void AcceptsAFileSignedByIxveraUnderATrustedRoot()
        {
            Assert.True(FileHelper.ValidCertificate(_files.IxveraSigned));
        }

        [Fact]
        public void RefusesAnUnsignedFile()
        {
            Assert.False(SecurityUtils.ValidateCertificate(_files.Unsigned));
        }

        [Fact]
        public void RefusesAnIxveraSignedFileChangedAfterSigning()
        {
            Assert.False(SecurityUtils.ValidateCertificate(_files.IxveraSignedChanged));
        }

        [Fact]
        public void RefusesAnotherSubjectUnderTheTrustedRoot()
        {
            // This file chains to the same trusted root, so the refusal can only come from its
            // subject.
            Assert.False(SecurityUtils.ValidateCertificate(_files.OtherSigned));
        }

        [Fact]
        public void UntrustedRootIsRefusedAlsoForAMicrosoftPatch()
        {
            Assert.False(SecurityUtils.ValidateCertificate(_files.UntrustedSigned));
            // The Microsoft flag does not lift the need for a trusted root.
            Assert.False(SecurityUtils.ValidateCertificate(_files.UntrustedMicrosoftSigned, true));
        }

        [Fact]
        public void MicrosoftPatchMustBeSignedByMicrosoftAndUnchanged()
        {
            Assert.True(SecurityUtils.ValidateCertificate(_files.MicrosoftSigned, true));
            // A valid Ixvera signature fails in Microsoft mode, so the flag changes which subject
            // is required.
            Assert.False(SecurityUtils.ValidateCertificate(_files.IxveraSigned, true));
            Assert.False(SecurityUtils.ValidateCertificate(_files.MicrosoftSignedChanged, true));
        }
    }
}
