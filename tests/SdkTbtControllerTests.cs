using ThunderboltFWLdr;
using Xunit;

namespace Tests
{
    public class SdkTbtControllerTests
    {
        [Fact]
        public void ImagePdVersionIsReadFromTheTiBlock()
        {
            string image = Images.WriteFile(Images.Build(5));

            Assert.Equal("34.12.56", SdkTbtController.GetImagePdVersion(image, "PD_VER="));
        }

        [Fact]
        public void ImagePdVersionFollowsThePatternWithItsLeadingZeroPutBack()
        {
            string image = Images.WriteFile(Images.Build(5, pdText: "PD_VER=00.42.0007"));

            Assert.Equal("0.42.0007", SdkTbtController.GetImagePdVersion(image, "PD_VER="));
        }

        [Fact]
        public void ImageWithoutValidPdPointerHasNoPdVersion()
        {
            string image = Images.WriteFile(Images.Build(5, withPd: false));

            Assert.Equal("N/A", SdkTbtController.GetImagePdVersion(image, "ACE1"));
        }
    }
}
