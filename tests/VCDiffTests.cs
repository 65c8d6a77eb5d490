/*
 * Tests the VCDiff encoder and decoder through in-memory streams. Helpers build repeatable text,
 * edit it, create a delta and apply it back. Other tests feed hand-built delta bytes to check
 * decoded output, the CRC and the error messages. The lower-level tests reach past VCDiff to the
 * header, window, number coding and code table cache. A VCDiff object keeps its source, target,
 * delta and settings between calls, so several tests reuse one instance and change only what each
 * step needs.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace VCDiff.Tests
{
	public class VCDiffTests
	{
		// Text of words from a small vocabulary, so that deltas find copies
		static byte[] Text(int seed, int length)
		{
			// A fixed seed gives the same text on every run, so the size assertions in the tests
			// below stay stable.
			Random random = new Random(seed);
			StringBuilder text = new StringBuilder();
			// Each word is "w" followed by 0 to 299, then a space, or a newline about one time in
			// nine. The builder can overshoot, so the return cuts the text to exactly length
			// bytes.
			while (text.Length < length)
				text.Append("w" + random.Next(300) + (random.Next(9) == 0 ? "\n" : " "));
			return Encoding.ASCII.GetBytes(text.ToString(0, length));
		}

		// The data with a few runs of changed bytes
		static byte[] Edit(byte[] data, int seed)
		{
			Random random = new Random(seed);
			byte[] edited = (byte[])data.Clone();
			for (int i = 0; i < 20; i++)
			{
				// The start ranges over 0 to Length-9, so each 8-byte run fits inside the data.
				// Runs may overlap and may even rewrite a byte to its old value, so at most 160
				// bytes differ.
				int at = random.Next(data.Length - 8);
				for (int j = 0; j < 8; j++)
					edited[at + j] = (byte)random.Next(256);
			}
			return edited;
		}

		/// <summary>
		/// Fails the test with the encoder's own message if Create returns false.
		/// </summary>
		static byte[] Create(byte[] target, byte[] source)
		{
			VCDiff diff = new VCDiff();
			MemoryStream delta = new MemoryStream();
			if (source != null)
				diff.SetSource(new MemoryStream(source));
			diff.SetTarget(new MemoryStream(target));
			diff.SetDelta(delta);
			Assert.True(diff.Create(), diff.ErrorMessage);
			return delta.ToArray();
		}

		/// <summary>
		/// The caller passes in the VCDiff so it can set options such as TurnOffRunningCRC or
		/// WorkingFolderPath beforehand and read TargetCRC afterwards.
		/// </summary>
		static byte[] Apply(VCDiff diff, byte[] delta, byte[] source)
		{
			MemoryStream target = new MemoryStream();
			if (source != null)
				diff.SetSource(new MemoryStream(source));
			diff.SetDelta(new MemoryStream(delta));
			diff.SetTarget(target);
			Assert.True(diff.Apply(), diff.ErrorMessage);
			return target.ToArray();
		}

		/// <summary>
		/// Runs the same Begin, Compute, End sequence on the shared CRCEngine to get a value to
		/// compare with TargetCRC.
		/// </summary>
		static UInt32 CRC(byte[] data)
		{
			UInt32 crc = 0;
			VCDiff.CRCEngine.Begin(ref crc);
			VCDiff.CRCEngine.Compute(data, 0, (UInt64)data.Length, ref crc);
			VCDiff.CRCEngine.End(ref crc);
			return crc;
		}

		static readonly byte[] Header = { 0xD6, 0xC3, 0xC4, 0, 0 };

		static byte[] Concat(params byte[][] parts)
		{
			MemoryStream all = new MemoryStream();
			foreach (byte[] part in parts)
				all.Write(part, 0, part.Length);
			return all.ToArray();
		}

		[Fact]
		public void CreateAgainstSourceGivesSmallDeltaThatRebuildsTarget()
		{
			byte[] source = Text(1, 30000);
			byte[] target = Edit(source, 2);
			byte[] delta = Create(target, source);

			// Only about 160 of the 30000 bytes change, so nearly all of the target should be
			// coded as copies from the source.
			Assert.True(delta.Length < target.Length / 10);
			Assert.Equal(target, Apply(new VCDiff(), delta, source));
		}

		[Fact]
		public void CreateWithoutSourceCopiesFromEarlierTargetWindows()
		{
			byte[] block = new byte[3000];
			new Random(3).NextBytes(block);
			byte[] target = Concat(block, block, block, block, block, block, block, block);
			VCDiff diff = new VCDiff();
			MemoryStream delta = new MemoryStream();
			diff.SetSource(new MemoryStream(Text(4, 1000)));
			// The parameterless call drops the source set on the line above, so any copies must
			// come from earlier parts of the target. The null source given to Apply below matches
			// this.
			diff.SetSource();
			diff.SetTarget(new MemoryStream(target));
			diff.SetDelta(delta);
			Assert.True(diff.Create(), diff.ErrorMessage);

			// The target is eight repeats of 3000 random bytes, 24000 in all. Random bytes hold no
			// repeats within a block, so the delta can only stay under 6000 if the later blocks
			// are copied.
			Assert.True(delta.Length < 2 * block.Length);
			Assert.Equal(target, Apply(new VCDiff(), delta.ToArray(), null));
		}

		[Fact]
		public void ApplyRfcDeltaWithSourceGivesTargetAndItsCRC()
		{
			byte[] source = Encoding.ASCII.GetBytes("0123456789");
			// VCD_SOURCE window over all 10 source bytes: COPY 10 from address 0 (code 26), ADD 3 (code 4)
			byte[] delta = Concat(Header, new byte[] { 1, 10, 0, 11, 13, 0, 3, 2, 1, (byte)'A', (byte)'B', (byte)'C', 26, 4, 0 });

			VCDiff diff = new VCDiff();
			Assert.Equal("0123456789ABC", Encoding.ASCII.GetString(Apply(diff, delta, source)));
			// TargetCRC is the running CRC taken over the rebuilt target while Apply writes it.
			Assert.Equal(0x58CFEFACu, diff.TargetCRC);

			diff = new VCDiff();
			diff.TurnOffRunningCRC();
			Assert.Equal("0123456789ABC", Encoding.ASCII.GetString(Apply(diff, delta, source)));
			// With the running CRC turned off, TargetCRC stays 0 after a successful Apply.
			Assert.Equal(0u, diff.TargetCRC);
		}

		[Fact]
		public void ApplyRfcDeltaWithoutSourceRunsAndCopiesFromEarlierTarget()
		{
			// Window 1: ADD 4 "abcd" (code 5), RUN 4 'x' (code 0, size 4), COPY 4 VCD_HERE back 8 (code 36)
			byte[] first = { 0, 15, 12, 0, 5, 4, 1, (byte)'a', (byte)'b', (byte)'c', (byte)'d', (byte)'x', 5, 0, 4, 36, 8 };
			// Window 2: VCD_TARGET over the 12 bytes of window 1, COPY 12 from address 0 (code 28)
			byte[] second = { 2, 12, 0, 7, 12, 0, 0, 1, 1, 28, 0 };

			// The second window copies the 12 bytes the first window produced. Both must be
			// decoded in order through one Apply.
			byte[] target = Apply(new VCDiff(), Concat(Header, first, second), null);

			Assert.Equal("abcdxxxxabcdabcdxxxxabcd", Encoding.ASCII.GetString(target));
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void ApplyChainOfLogicalDeltasGivesLastTarget(int count)
		{
			byte[] first = Text(5, 20000);
			byte[] previous = first;
			byte[] chain = new byte[0];
			for (int i = 0; i < count; i++)
			{
				byte[] next = Edit(previous, 10 + i);
				// Each delta is made against the version before it, so the concatenated chain only
				// rebuilds the last version when applied in order starting from first.
				chain = Concat(chain, Create(next, previous));
				previous = next;
			}
			string folder = Path.Combine(Path.GetTempPath(), "vcdiff-test-" + Guid.NewGuid());
			VCDiff diff = new VCDiff();
			// Temporary files go into a fresh folder, so the test can check that nothing is left
			// behind.
			diff.WorkingFolderPath = folder;

			try
			{
				Assert.Equal(previous, Apply(diff, chain, first));
				Assert.Equal(CRC(previous), diff.TargetCRC);
				// GetFiles needs the folder to exist, so this also expects Apply to have used it.
				Assert.Empty(Directory.GetFiles(folder));

				// A chain cut short fails and still deletes its temporary file
				diff.SetSource(new MemoryStream(first));
				diff.SetTarget(new MemoryStream());
				// Dropping the final byte truncates the last delta in the chain, so the failure
				// happens part way through.
				diff.SetDelta(new MemoryStream(chain[0..^1]));
				Assert.False(diff.Apply());
				Assert.Empty(Directory.GetFiles(folder));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void CreateChunkGivesHeaderThenEachWindowThenZero()
		{
			byte[] source = Text(6, 20000);
			byte[] target = Edit(source, 7);
			byte[] buffer = new byte[32768];
			VCDiff diff = new VCDiff();
			diff.SetSource(new MemoryStream(source));
			diff.SetTarget(new MemoryStream(target));
			// With an array delta, each CreateChunk call writes one piece into buffer and returns
			// its length. It returns 0 when done and -1 on error. The loop copies each piece out
			// before the next call reuses the buffer.
			diff.SetDelta(ref buffer);

			MemoryStream delta = new MemoryStream();
			int chunks = 0;
			for (Int64 length; (length = diff.CreateChunk()) != 0; chunks++)
			{
				Assert.Equal((UInt64)length, diff.GetDeltaLength());
				delta.Write(buffer, 0, (int)length);
			}

			// One header chunk plus three windows. The 20000-byte target splits into the same
			// three windows that ReadSizeStepsThroughEachWindow steps through.
			Assert.Equal(4, chunks);
			Assert.Equal(Header, delta.ToArray()[0..5]);
			Assert.Equal(target, Apply(new VCDiff(), delta.ToArray(), source));
		}

		[Fact]
		public void FailuresReportWhatWentWrong()
		{
			byte[] source = Text(8, 11844);
			byte[] delta = Create(Edit(source, 9), source);
			MemoryStream target = new MemoryStream();

			VCDiff diff = new VCDiff();
			// With nothing set, Apply reports the missing delta first, while Create and
			// CreateChunk report the missing target.
			Assert.False(diff.Apply());
			Assert.Equal("no delta file specified - use SetDelta()", diff.ErrorMessage);
			Assert.False(diff.Create());
			Assert.Equal("no target file specified - use SetTarget()", diff.ErrorMessage);
			Assert.Equal(-1, diff.CreateChunk());
			Assert.Equal("no target file specified - use SetTarget()", diff.ErrorMessage);

			diff.SetTarget(target);
			diff.SetDelta(new MemoryStream(Encoding.ASCII.GetBytes("not a delta")));
			Assert.False(diff.Apply());
			Assert.Equal("no vcdiff header found", diff.ErrorMessage);

			// The fourth header byte holds the version, and a nonzero value is refused.
			diff.SetDelta(new MemoryStream(new byte[] { 0xD6, 0xC3, 0xC4, (byte)'1', 0 }));
			Assert.False(diff.Apply());
			Assert.Equal("file version 1 unknown", diff.ErrorMessage);

			diff.SetSource(new MemoryStream(source));
			// Keeps the 5 header bytes and 4 more, cutting the first window before its delta
			// length can be read.
			diff.SetDelta(new MemoryStream(delta[0..9]));
			Assert.False(diff.Apply());
			Assert.StartsWith("could not read delta length: end of file", diff.ErrorMessage);

			diff.SetSource();
			// The delta was created against a source, so decoding it without one fails at its
			// first window.
			diff.SetDelta(new MemoryStream(delta));
			Assert.False(diff.Apply());
			Assert.Equal("window encoded with source but no source file specified", diff.ErrorMessage);
		}

		[Fact]
		public void ApplyRejectsInstructionsThatLeaveTheWindow()
		{
			// ADD 3 (code 4) into a target window of 2 bytes
			byte[] tooLong = Concat(Header, new byte[] { 0, 8, 2, 0, 3, 1, 0, (byte)'a', (byte)'b', (byte)'c', 4 });
			// COPY 4 from address 5 (code 20) before any byte of the window is written
			byte[] badAddress = Concat(Header, new byte[] { 0, 7, 4, 0, 0, 1, 1, 20, 5 });
			VCDiff diff = new VCDiff();
			diff.SetTarget(new MemoryStream());

			diff.SetDelta(new MemoryStream(tooLong));
			Assert.False(diff.Apply());
			Assert.StartsWith("instruction exceeds target window", diff.ErrorMessage);

			diff.SetDelta(new MemoryStream(badAddress));
			Assert.False(diff.Apply());
			Assert.StartsWith("copy address out of range", diff.ErrorMessage);
		}

		[Fact]
		public void RunningCRCOverPiecesIsCRC32()
		{
			byte[] check = Encoding.ASCII.GetBytes("--123456789");
			UInt32 crc = 0;
			VCDiff.CRCEngine.Begin(ref crc);
			VCDiff.CRCEngine.Compute(check, 2, 4, ref crc);
			VCDiff.CRCEngine.Compute(check, 6, 5, ref crc);
			VCDiff.CRCEngine.End(ref crc);

			// Offset 2, length 4 covers "1234" and offset 6, length 5 covers "56789". Together
			// they give the well-known CRC-32 check value of "123456789", which shows that
			// splitting the data into pieces does not change the result.
			Assert.Equal(0xCBF43926u, crc);
		}

		[Fact]
		public void ReadSizeStepsThroughEachWindow()
		{
			byte[] source = Text(11, 20000);
			byte[] target = Edit(source, 12);
			VCDiffAccessor delta = new VCDiffStreamAccessor(new MemoryStream(Create(target, source)));
			Assert.True(new VCDiffHeader().Read(delta));

			UInt64 size;
			// 8192 + 8192 + 3616 = 20000 target bytes. The final 0 is what ReadSize gives once no
			// window is left.
			foreach (UInt64 expected in new UInt64[] { 8192, 8192, 20000 - 16384, 0 })
			{
				Assert.True(VCDiffWindow.ReadSize(delta, out size));
				Assert.Equal(expected, size);
			}
		}

		[Fact]
		public void HeaderRoundTripsItsOptionsAndRejectsCutCodeTable()
		{
			VCDiffHeader header = new VCDiffHeader();
			header.HasSecondaryCompressor = true;
			header.SecondaryCompressor = 7;
			header.HasCodeTable = true;
			header.CodeTable = new byte[] { 1, 2, 3 };
			header.CodeTableLength = 3;
			MemoryStream stream = new MemoryStream();
			Assert.True(header.Write(new VCDiffStreamAccessor(stream)));
			byte[] written = stream.ToArray();

			VCDiffHeader read = new VCDiffHeader();
			Assert.True(read.Read(new VCDiffStreamAccessor(new MemoryStream(written))));
			Assert.True(read.HasSecondaryCompressor && read.HasCodeTable);
			Assert.Equal(7, read.SecondaryCompressor);
			Assert.Equal(header.CodeTable, read.CodeTable);

			read = new VCDiffHeader();
			// Cutting the last byte leaves the code table one byte short of CodeTableLength.
			Assert.False(read.Read(new VCDiffStreamAccessor(new MemoryStream(written[0..^1]))));
			Assert.Equal("file truncated before code table data", read.ErrorMessage);
		}

		[Fact]
		public void WindowWritesTheSameToArrayAndStreamAndReadsBack()
		{
			VCDiffWindow window = new VCDiffWindow();
			window.UsesSource = true;
			window.SourceSize = 300;
			window.SourcePosition = 20;
			window.TargetWinSize = 5;
			window.HasAddRun = true;
			window.HasInstr = true;
			window.AddRunData = new byte[] { 9, 8 };
			window.AddRunLength = 2;
			window.InstrData = new byte[] { 3 };
			window.InstrLength = 1;
			window.DeltaLength = 10;
			byte[] array = new byte[64];
			VCDiffArrayAccessor arrayAccessor = new VCDiffArrayAccessor(ref array);
			MemoryStream stream = new MemoryStream();
			Assert.True(window.Write(arrayAccessor));
			Assert.True(window.Write(new VCDiffStreamAccessor(stream)));
			// GetLength gives how many bytes the array accessor wrote, so both writers must
			// produce identical bytes.
			Assert.Equal(stream.ToArray(), array[0..(int)arrayAccessor.GetLength()]);

			VCDiffWindow read = new VCDiffWindow();
			UInt64 size;
			bool reset;
			Assert.True(read.Read(new VCDiffStreamAccessor(new MemoryStream(stream.ToArray())), out size, out reset));
			// reset comes out false, and target and copy-address flags stay clear when they were
			// not set.
			Assert.False(reset || read.UsesTarget || read.HasCopyAddr);
			// size returns the target window size that was written.
			Assert.Equal(5u, size);
			Assert.Equal(new UInt64[] { 300, 20, 10, 2, 1, 0 }, new UInt64[] { read.SourceSize, read.SourcePosition, read.DeltaLength, read.AddRunLength, read.InstrLength, read.CopyAddrLength });
			Assert.Equal(window.AddRunData, read.AddRunData);
			Assert.Equal(window.InstrData, read.InstrData);
		}

		[Fact]
		public void NumbersEncodeBigEndianInSevenBitGroups()
		{
			uint length;
			byte[] bytes;
			Assert.True(VCDiffUtil.EncodeNumber(300, out length, out bytes));
			// 300 = 2·128 + 44. The high group 2 carries the continuation bit, giving 0x82, and
			// the low group 44 is 0x2C.
			Assert.Equal(new byte[] { 0x82, 0x2C }, bytes[0..(int)length]);
			Assert.True(VCDiffUtil.EncodeNumber(0, out length, out bytes));
			Assert.Equal(new byte[] { 0 }, bytes[0..(int)length]);

			ulong number;
			// Decoding starts at offset 1, past the leading 7, and length reports the 2 bytes
			// consumed.
			Assert.True(VCDiffUtil.DecodeNumber(new byte[] { 7, 0x82, 0x2C }, 1, out number, out length));
			Assert.Equal(300ul, number);
			Assert.Equal(2u, length);
			// A byte with the continuation bit set and nothing after it fails instead of returning
			// a partial number.
			Assert.False(VCDiffUtil.DecodeNumber(new byte[] { 0x82 }, 0, out number, out length));
			// A six-byte number is rejected as well.
			Assert.False(VCDiffUtil.DecodeNumber(new byte[] { 0x81, 0x81, 0x81, 0x81, 0x81, 1 }, 0, out number, out length));
		}

		[Fact]
		public void CodeTableCachesGiveSameThenNearModes()
		{
			VCDiffCodeTable table = new VCDiffCodeTable();
			byte mode;
			ulong position;
			// A fresh table has nothing cached, so the lookup misses.
			Assert.False(table.CheckCache(1000, out mode, out position));

			table.UpdateCache(1000);
			Assert.True(table.CheckCache(1000, out mode, out position));
			Assert.Equal((6, 232ul), (mode, position));
			// 1100 is found 100 past the cached 1000 with a different mode. 1128, 128 past, is not
			// found.
			Assert.True(table.CheckCache(1100, out mode, out position));
			Assert.Equal((2, 100ul), (mode, position));
			Assert.False(table.CheckCache(1128, out mode, out position));
		}
	}
}
