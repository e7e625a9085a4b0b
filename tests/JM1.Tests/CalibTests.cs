using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    public class CalibTests
    {
        [Fact]
        public void PixelRealRulerConversionsAgree()
        {
            var jm1 = JM1Manager.Instance;
            Assert.True(jm1.get_real_by_pixel("Cam1", "Cam1", new Point(10, 20), new Point(512, 740), out Point real));
            Assert.Equal(10 + 100 * 0.005, real.X, 9);
            Assert.Equal(20, real.Y, 9);
        }
    }
}
