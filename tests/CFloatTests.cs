/*
 * CFloat.FormatG against C's %g: exact digits, rounding with carry, the switch to exponent form,
 * subnormals and the special values.
 */
using Xunit;

namespace JALLETOR.G.Tests;

public class CFloatTests
{
    [Theory]
    [InlineData(0x3FC00000u, 8, "1.5")]
    [InlineData(0x40000000u, 8, "2")]
    [InlineData(0x3727C5ACu, 6, "1e-05")]
    [InlineData(0xB8D1B717u, 6, "-0.0001")]
    [InlineData(0x501502F9u, 8, "1e+10")]
    [InlineData(0x4CEB79A3u, 6, "1.23457e+08")]
    [InlineData(0x497423FFu, 8, "999999.94")]
    [InlineData(0x497423FFu, 6, "1e+06")]
    [InlineData(0x00000001u, 8, "1.4012985e-45")]
    [InlineData(0x80000000u, 8, "-0")]
    [InlineData(0x7F800000u, 8, "inf")]
    [InlineData(0xFF800000u, 8, "-inf")]
    [InlineData(0x7FC00000u, 8, "nan")]
    [InlineData(0xFFFFFFFFu, 8, "-nan")]
    [InlineData(0xFFC00000u, 8, "-nan(ind)")]
    public void FormatGPrintsLikePercentG(uint bits, int precision, string expected)
    {
        Assert.Equal(expected, CFloat.FormatG(bits, precision));
    }
}
