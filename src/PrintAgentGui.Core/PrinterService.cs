/*
 * Open sets up the shared port, and Close releases it. Print renders each item through
 * LabelRenderer, packs it into a TSPL job and writes it under PortGate. CheckReady uses the same
 * port and lock. In render-only mode no port is touched, and every label that renders counts as
 * printed. A failed label does not stop the rest.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;

namespace PrintAgentGui;

/// <summary>
/// Prints labels as TSPL on the RFID label printer at printer.port and writes each asset's EPC
/// into the tag. The open port is static, so it outlives the short-lived instances.
/// </summary>
public class PrinterService
{
    public enum Readiness { Ready, NotReady, Unknown }

    /// <summary>
    /// Shared by every instance; every read, write and replacement happens under PortGate.
    /// </summary>
    private static FileStream _port;
    private static readonly object PortGate = new();
    private readonly Config _cfg;
    private readonly string _orgReg;

    public event Action<string> Log;
    public event Action<QueueItem, bool> LabelDone;

    public PrinterService(Config cfg, string orgReg)
    {
        _cfg = cfg;
        _orgReg = orgReg;
    }

    private bool RendersOnly => _cfg.printer?.mode == "none";

    public bool Open()
    {
        if (RendersOnly) return true;
        lock (PortGate)
        {
            // A repeated Open drops the old stream first, so Open also serves as a reconnect.
            _port?.Dispose();
            _port = null;
            try
            {
                // A buffer size of 1 turns off FileStream buffering, so each write goes straight
                // to the device.
                _port = new FileStream(_cfg.printer.port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                // A plain file standing in for the printer keeps what was sent before.
                if (_port.CanSeek) _port.Seek(0, SeekOrigin.End);
                return true;
            }
            catch (Exception e)
            {
                Log?.Invoke($"ERR принтерийн порт «{_cfg.printer?.port}» нээгдсэнгүй: {e.Message}");
                return false;
            }
        }
    }

    public (List<QueueItem> printed, int failed) Print(List<QueueItem> items)
    {
        var printed = new List<QueueItem>();
        var failed = 0;
        foreach (var item in items)
        {
            var ok = false;
            try
            {
                // Rendering happens in render-only mode too, so a label that cannot be drawn still
                // counts as failed.
                using var bmp = LabelRenderer.Render(item, _cfg, _orgReg);
                if (!RendersOnly)
                {
                    // The job is built outside the lock and only the write holds it, so a status
                    // check can run between labels.
                    var job = Tspl(bmp, item);
                    lock (PortGate)
                    {
                        if (_port == null) throw new IOException("принтерийн порт нээгдээгүй");
                        _port.Write(job);
                        _port.Flush();
                    }
                }
                ok = true;
                printed.Add(item);
            }
            catch (Exception e)
            {
                failed++;
                Log?.Invoke($"ERR шошго {item?.inventory_no}: {e.Message}");
            }
            LabelDone?.Invoke(item, ok);
        }
        return (printed, failed);
    }

    /// <summary>One label job: page setup, the rendered bitmap, the EPC written to the tag, copies.</summary>
    private byte[] Tspl(Bitmap bmp, QueueItem item)
    {
        var t = _cfg.ActiveTemplate();
        var ms = new MemoryStream();
        // Invariant culture keeps the decimal point, so 70.5 mm is sent as 70.5, not with a comma.
        void Line(FormattableString s) => ms.Write(Encoding.ASCII.GetBytes(s.ToString(CultureInfo.InvariantCulture) + "\r\n"));
        Line($"SIZE {t.widthMm} mm,{t.heightMm} mm");
        Line($"GAP {t.gapMm} mm,0 mm");
        Line($"DIRECTION 1");
        Line($"REFERENCE {LabelRenderer.Dots(t.marginLeftMm)},0");
        Line($"SHIFT {LabelRenderer.Dots(t.topAdjustMm)}");
        Line($"CLS");
        // Rows are padded to whole bytes: 560 dots take 70 bytes, and 561 would take 71.
        var widthBytes = (bmp.Width + 7) / 8;
        ms.Write(Encoding.ASCII.GetBytes(FormattableString.Invariant($"BITMAP 0,0,{widthBytes},{bmp.Height},0,")));
        ms.Write(Bits(bmp, widthBytes));
        ms.Write("\r\n"u8);
        // The EPC is written only for items that have one, and its text is inserted unchanged.
        if (!string.IsNullOrEmpty(item.epc_hex)) Line($"RFID WRITE \"EPC\",0,\"{item.epc_hex}\"");
        Line($"PRINT 1,{Math.Max(1, _cfg.copies)}");
        if (t.paperBackMm > 0) Line($"BACKFEED {LabelRenderer.Dots(t.paperBackMm)}");
        return ms.ToArray();
    }

    /// <summary>1 bit per dot, rows top down; a 0 bit is a black dot, a 1 bit stays white.</summary>
    private static byte[] Bits(Bitmap bmp, int widthBytes)
    {
        var bits = new byte[widthBytes * bmp.Height];
        // Starting from all ones leaves the padding bits past the bitmap width white.
        Array.Fill(bits, (byte)0xFF);
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new int[bmp.Width];
            for (var y = 0; y < bmp.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, bmp.Width);
                for (var x = 0; x < bmp.Width; x++)
                {
                    var c = Color.FromArgb(row[x]);
                    // A pixel is black when its channel sum is under 384. Grey 127,127,127 sums to
                    // 381 and prints, while 128,128,128 sums to 384 and stays white. At x = 10
                    // this clears bit 0x20 of the row's second byte.
                    if (c.R + c.G + c.B < 384) bits[y * widthBytes + x / 8] &= (byte)~(0x80 >> (x % 8));
                }
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        return bits;
    }

    /// <summary>Asks for the status byte with ESC !?; no answer or no open port is Unknown.</summary>
    public (Readiness state, string why) CheckReady()
    {
        // The lock is held through a wait of up to 2 seconds, so a label write waits for the
        // answer.
        lock (PortGate)
        {
            if (_port == null) return (Readiness.Unknown, "порт нээгдээгүй");
            try
            {
                _port.Write([0x1B, 0x21, 0x3F]);
                _port.Flush();
                var buf = new byte[1];
                var read = _port.ReadAsync(buf, 0, 1);
                // A timeout or a zero-byte read, as at the end of a plain file, gives Unknown.
                if (!read.Wait(2000) || read.Result == 0) return (Readiness.Unknown, "хариу ирсэнгүй");
                return Status(buf[0]);
            }
            catch (Exception e)
            {
                Log?.Invoke("ERR принтерийн төлөв: " + e.Message);
                return (Readiness.Unknown, e.Message);
            }
        }
    }

    private static (Readiness, string) Status(byte b)
    {
        // Bit 0x20 is "printing", which still counts as ready.
        var why = new List<string>();
        if ((b & 0x01) != 0) why.Add("толгой нээлттэй");
        if ((b & 0x02) != 0) why.Add("цаас гацсан");
        if ((b & 0x04) != 0) why.Add("цаас дууссан");
        if ((b & 0x08) != 0) why.Add("тууз дууссан");
        if ((b & 0x10) != 0) why.Add("түр зогссон");
        if ((b & 0x80) != 0) why.Add("бусад алдаа");
        // Ready only when no bit other than 0x20 is set. So 0x20 is Ready, and 0x24 is NotReady
        // with the text for bit 0x04. 0x40 has no text of its own and gives NotReady with "0x40".
        if ((b & ~0x20) == 0) return (Readiness.Ready, "");
        return (Readiness.NotReady, why.Count > 0 ? string.Join(", ", why) : $"0x{b:X2}");
    }

    public void Close()
    {
        lock (PortGate)
        {
            _port?.Dispose();
            _port = null;
        }
    }
}
