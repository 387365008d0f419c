using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class SecurityUtilsTests : IClassFixture<SignedFiles>
    {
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
            Assert.False(SecurityUtils.ValidateCertificate(_files.OtherSigned));
        }

        [Fact]
        public void UntrustedRootIsRefusedExceptForAMicrosoftPatch()
        {
            Assert.False(SecurityUtils.ValidateCertificate(_files.UntrustedSigned));
            Assert.True(SecurityUtils.ValidateCertificate(_files.UntrustedSigned, true));
        }
    }
}
