/*
 * Writes numbered 1 MB blocks into .dgt files of up to 1 GB in one folder. It then reads them back
 * in file-name order and compares each block with what Fill regenerates for the same running block
 * index. Each block's content depends on its index, so a device that returns earlier data at later
 * offsets shows up as mismatches. WritePhase has to run before VerifyPhase, which relies on
 * Written and on the names sorting in write order; Cleanup removes the folder. Results are left in
 * public fields for the caller to read after the phases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MideRen;

namespace MelleRex
{
    /* USB·SD카드가 적힌 용량만큼 진짜 저장되는지(가짜 용량 USB 판별) + 읽기/쓰기 속도.
       - 빈 공간에 1GB짜리 검사용 파일을 차례로 씀
       - 1MB 블록마다 '블록 번호'가 새겨진 데이터를 써 두고, 다시 읽어 내용을 대조하면
         선언 용량보다 작은 장치가 앞쪽 내용을 덮어쓴 것을 잡아냄
       - 끝나면 검사용 파일을 모두 지움 */
    public sealed class Tester
    {
        public string Dir;
        public long Planned;          /* 쓰기에 활용한 목표 량 */
        public long Written;          /* 실제로 쓴 바이트 */
        public long Verified;         /* 읽어서 확인한 바이트 */
        public long Good;             /* 내용까지 맞는 바이트 */
        public long Bad;              /* 내용이 다른/읽을 수 없는 바이트 */
        public double WriteMBs;
        public double ReadMBs;
        public string Error;          /* 권한·읽기 오류 등 */
        /// <summary>
        /// The defaults do nothing, so the class also runs headless. Both delegates are called on
        /// whichever thread runs the phase.
        /// </summary>
        public Func<bool> Cancelled = delegate { return false; };
        public Action<string, double> Progress = delegate { };

        public const int Block = 1024 * 1024;                /* 1MB */
        public const long FileSize = 1024L * 1024 * 1024;    /* 1GB */
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("DAGOTEST");

        /* 블록 한 개에 새기는 내용: 앞에 블록번호+매직, 뒤는 위치 바꿔도 달라지도록 번호 기반으로 채움 */
        static void Fill(byte[] b, long index)
        {
            // Bytes 0–7 hold the marker and bytes 8–15 hold the index, low byte first; index 258,
            // for example, gives 02 01 00 00 00 00 00 00.
            Buffer.BlockCopy(Magic, 0, b, 0, 8);
            for (int i = 0; i < 8; i++) b[8 + i] = (byte)(index >> (8 * i));
            // The seed is an affine function of the index. Each shift-xor step then yields eight
            // bytes, low byte first. A zero seed is replaced because shift-xor applied to zero
            // stays zero.
            ulong seed = (ulong)index * 0x9E3779B97F4A7C15 + 0x2545F4914F6CDD1D;
            if (seed == 0) seed = 1;
            for (int p = 16; p < b.Length; p += 8)
            {
                seed ^= seed << 13; seed ^= seed >> 7; seed ^= seed << 17;
                ulong v = seed;
                // The bound on k covers lengths where the part after byte 16 is not a multiple of
                // 8. With the 1 MB Block it always runs all eight times.
                for (int k = 0; k < 8 && p + k < b.Length; k++) { b[p + k] = (byte)v; v >>= 8; }
            }
        }

        /// <summary>
        /// Creates 0001.dgt, 0002.dgt and so on, each up to FileSize, until Written reaches
        /// Planned. The block counter runs across files, so each block written gets a distinct
        /// index. An IOException, such as a full device, stops the writing and is stored in Error.
        /// </summary>
        public void WritePhase()
        {
            Directory.CreateDirectory(Dir);
            byte[] buf = new byte[Block];
            long blocks = 0;
            Stopwatch sw = Stopwatch.StartNew();
            int count = 0;
            try
            {
                while (Written < Planned)
                {
                    if (Cancelled()) return;
                    count++;
                    string p = Path.Combine(Dir, count.ToString("D4") + ".dgt");
                    long plannedFile = Math.Min(FileSize, Planned - Written);
                    // WriteThrough, together with Flush(true) at the end of each file, sends the
                    // data to the device rather than leaving it in a cache, so the measured speed
                    // reflects the device.
                    using (FileStream fs = new FileStream(p, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                    {
                        long done = 0;
                        while (done < plannedFile)
                        {
                            if (Cancelled()) return;
                            Fill(buf, blocks++);
                            fs.Write(buf, 0, Block);
                            done += Block;
                            Written += Block;
                            // Speed and progress are refreshed every 16 blocks, that is every 16
                            // MB.
                            if ((blocks & 15) == 0)
                            {
                                WriteMBs = Written / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                                Progress("쓰는 중… " + Ui.Size(Written) + " / " + Ui.Size(Planned) + " · " + WriteMBs.ToString("0.0") + " MB/s",
                                    (double)Written / Planned);
                            }
                        }
                        fs.Flush(true);
                    }
                }
            }
            catch (IOException e)
            {
                Error = "쓰는 중 오류: " + e.Message;
            }
            WriteMBs = Written / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
        }

        public long FirstBad = -1;       /* 처음으로 어긋난 위치(진짜 용량의 끝 ≈) */

        /// <summary>
        /// A block counts as good only if a full 1 MB was read and every byte matches. A short
        /// final read counts as one bad block.
        /// </summary>
        public void VerifyPhase()
        {
            // actual holds the bytes read, and expected the content rebuilt by Fill for the same
            // index.
            byte[] actual = new byte[Block];
            byte[] expected = new byte[Block];
            long blocks = 0;
            Stopwatch sw = Stopwatch.StartNew();
            // If the folder is missing, for example when the device did not come back, there are
            // no files, and every written byte is counted as missing below.
            string[] files = Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.dgt").OrderBy(x => x).ToArray() : new string[0];
            long total = Written / Block;
            foreach (string p in files)
            {
                try
                {
                    using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
                    {
                        int r;
                        do
                        {
                            if (Cancelled()) return;
                            r = 0;
                            // Read can return fewer bytes than requested, so this loops until the
                            // block is full or the file ends.
                            while (r < Block)
                            {
                                int n = fs.Read(actual, r, Block - r);
                                if (n <= 0) break;
                                r += n;
                            }
                            if (r == 0) break;
                            Fill(expected, blocks);
                            bool ok = (r == Block);
                            if (ok) for (int i = 0; i < Block; i += 8)
                            {
                                // The comparison goes eight bytes at a time and stops at the first
                                // difference.
                                if (BitConverter.ToUInt64(actual, i) != BitConverter.ToUInt64(expected, i)) { ok = false; break; }
                            }
                            if (ok) Good += Block; else { Bad += Block; if (FirstBad < 0) FirstBad = blocks * Block; }
                            Verified += r;
                            blocks++;
                            if ((blocks & 15) == 0)
                            {
                                ReadMBs = Verified / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                                Progress("확인하는 중… " + Ui.Size(Verified) + " / " + Ui.Size(Written) + " · " + ReadMBs.ToString("0.0") + " MB/s",
                                    total > 0 ? (double)blocks / total : 1);
                            }
                        } while (r >= Block);
                    }
                }
                catch (IOException)
                {
                    /* 이 파일의 나머지를 읽지 못함 → 나머지를 깨진 것으로 집계 */
                    long rest = Math.Min(FileSize - blocks * Block % FileSize, Written - blocks * Block);
                    // A read failure counts the rest as bad from the current offset and moves the
                    // block counter forward by the same amount before the next file.
                    Bad += rest; if (FirstBad < 0) FirstBad = blocks * Block;
                    blocks += rest / Block;
                }
            }
            /* 확인하지 못한 나머지는 전부 손실로 집계 */
            long missing = Written - Good - Bad;
            // missing covers files that disappeared or came back shorter than written. If no block
            // failed earlier, the first bad offset is placed at the end of the good data.
            if (missing > 0) { Bad += missing; if (FirstBad < 0) FirstBad = Good; }
            ReadMBs = Verified / 1048576.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
        }

        public void Cleanup()
        {
            // Any exception from the delete is ignored, and no message is shown.
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); } catch { }
        }
    }
}
