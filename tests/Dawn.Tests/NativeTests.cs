using System.Runtime.InteropServices;
using Xunit;

// WinForms under Mono runs one message loop at a time: test classes that open windows run in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dawn.Tests
{
	public class NativeTests
	{
		[Fact]
		public unsafe void MultiplyChecksOverflowAtThe32BitBoundary()
		{
			int i = 7;
			Assert.Equal(0, Module1.MultiplyInt32(&i, -65536, 32768));
			Assert.Equal(int.MinValue, i);
			Assert.Equal(-2147024809, Module1.MultiplyInt32(&i, 65536, 32768));
			Assert.Equal(int.MinValue, i);

			uint u = 7;
			Assert.Equal(-2147024809, Module1.MultiplyUInt32(&u, 0x10000, 0x10000));
			Assert.Equal(7u, u);
			Assert.Equal(0, Module1.MultiplyUInt32(&u, 0xFFFF, 0x10001));
			Assert.Equal(0xFFFFFFFFu, u);
		}

		[Fact]
		public void CrtErrorCheckMapsCodesToHResults()
		{
			Assert.Equal(80, Module1.CrtErrorCheck(80));
			Assert.Equal(-2147024882, Assert.Throws<COMException>(() => Module1.CrtErrorCheck(12)).ErrorCode);
			Assert.Equal(-2147024809, Assert.Throws<COMException>(() => Module1.CrtErrorCheck(34)).ErrorCode);
			Assert.Equal(-2147467259, Assert.Throws<COMException>(() => Module1.CrtErrorCheck(5)).ErrorCode);
		}
	}
}
