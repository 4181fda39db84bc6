/*
 * Checks the overflow edge of Module1's 32-bit multiply helpers, which return 0 and store a
 * product that fits but return a nonzero code for one that does not.
 */
using Xunit;

namespace Dawn.Tests
{
	public class NativeTests
	{
		[Fact]
		public unsafe void MultiplyChecksOverflowAtThe32BitBoundary()
		{
			int i = 7;
			// −65536 · 32768 is exactly int.MinValue and fits, while +2³¹ in the next call does
			// not.
			Assert.Equal(0, Module1.MultiplyInt32(&i, -65536, 32768));
			Assert.Equal(int.MinValue, i);
			Assert.Equal(-2147024809, Module1.MultiplyInt32(&i, 65536, 32768));
			Assert.Equal(int.MinValue, i);

			uint u = 7;
			// 2³² overflows and leaves u at 7; 0xFFFF · 0x10001 is exactly uint.MaxValue and fits.
			Assert.Equal(-2147024809, Module1.MultiplyUInt32(&u, 0x10000, 0x10000));
			Assert.Equal(7u, u);
			Assert.Equal(0, Module1.MultiplyUInt32(&u, 0xFFFF, 0x10001));
			Assert.Equal(0xFFFFFFFFu, u);
		}
	}
}
