using Xunit;
namespace RMGSync.Tests
{
    public class CrcTests
    {
        [Fact]
        public void Crc32GivesTheStandardCheckValue()
        {
            var crc = new Crc32().ComputeHash(System.Text.Encoding.ASCII.GetBytes("123456789"));
            Assert.Equal("cbf43926", string.Concat(System.Array.ConvertAll(crc, b => b.ToString("x2"))));
        }
    }
}
