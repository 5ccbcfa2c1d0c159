// Stand-in for the robot arm: the servo bus a Beltelor serial port talks to, offered on a pseudo-terminal.
// It answers either as a Feetech STS bus of servos with ids 1..N (default, 1 Mbaud) or, with --roarm, as a
// Waveshare RoArm ESP32 speaking JSON lines (115200). State lives in memory only; every message is logged.
// Usage: mono ServoBus.exe [--roarm] [--servos N] [link-path]
// The first line printed is the device path to give Beltelor as comPort (the link path when one is given).
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ServoBus;

static class Program
{
    const int O_RDWR = 2, O_NOCTTY = 0x100;
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
    [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string linkPath);
    [DllImport("libc", SetLastError = true)] static extern int unlink(string path);

    static int _master;

    static int Main(string[] args)
    {
        bool roarm = false;
        int servos = 6;
        string link = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--roarm") roarm = true;
            else if (args[i] == "--servos" && i + 1 < args.Length) servos = int.Parse(args[++i]);
            else link = args[i];
        }

        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
        {
            Console.Error.WriteLine("Cannot open a pseudo-terminal (errno " + Marshal.GetLastWin32Error() + ").");
            return 1;
        }
        string device = Marshal.PtrToStringAnsi(ptsname(_master));

        // Keep the device side open too, so the bus survives a client closing and reopening the port,
        // and make it raw (no echo, no line editing) until a client configures it.
        int slave = open(device, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        if (slave >= 0 && tcgetattr(slave, termios) == 0) { cfmakeraw(termios); tcsetattr(slave, 0, termios); }

        if (link != null)
        {
            unlink(link);
            if (symlink(device, link) != 0)
            {
                Console.Error.WriteLine("Cannot link " + link + " (errno " + Marshal.GetLastWin32Error() + ").");
                return 1;
            }
        }
        Console.WriteLine(link ?? device);
        Log(roarm
            ? "RoArm ESP32 (JSON lines) on " + device
            : "Feetech STS bus, servos 1-" + servos + ", on " + device);

        Action<byte[], int> feed = roarm ? new RoArm().Feed : new FeetechBus(servos).Feed;
        var buf = new byte[4096];
        while (true)
        {
            long n = read(_master, buf, (IntPtr)buf.Length).ToInt64();
            if (n > 0) feed(buf, (int)n);
            else Thread.Sleep(5);
        }
    }

    public static void Log(string text)
    {
        Console.WriteLine(text);
        Console.Out.Flush();
    }

    public static void Send(byte[] bytes)
    {
        write(_master, bytes, (IntPtr)bytes.Length);
    }
}

/// <summary>One STS servo: a register table, with the present position driven toward the goal.</summary>
sealed class Servo
{
    const int Torque = 0x28, Goal = 0x2A, Speed = 0x2E, Present = 0x38;
    const double TopSpeed = 4000; // steps/s when the goal speed is 0
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    public readonly byte[] Regs = new byte[0x40];
    double _pos = 2048, _last;

    public Servo(byte id)
    {
        Regs[0x05] = id;
        Regs[Torque] = 1;
        SetWord(Goal, 2048);
        Update();
    }

    int Word(int addr) => Regs[addr] | Regs[addr + 1] << 8;
    void SetWord(int addr, int value) { Regs[addr] = (byte)value; Regs[addr + 1] = (byte)(value >> 8); }

    /// <summary>Moves toward the goal at the goal speed (steps/s) for the time passed, while torque is on.</summary>
    public void Update()
    {
        double now = Clock.Elapsed.TotalSeconds, step = (now - _last) * (Word(Speed) == 0 ? TopSpeed : Word(Speed));
        _last = now;
        double goal = Word(Goal);
        if (Regs[Torque] != 0)
            _pos = Math.Abs(goal - _pos) <= step ? goal : _pos + Math.Sign(goal - _pos) * step;
        SetWord(Present, (int)Math.Round(_pos));
    }

    public void Write(int addr, byte[] data, int offset, int count)
    {
        Update();
        bool wasOn = Regs[Torque] != 0;
        for (int i = 0; i < count && addr + i < Regs.Length; i++) Regs[addr + i] = data[offset + i];
        // Torque switched on: hold where the joint is now.
        if (!wasOn && Regs[Torque] != 0) SetWord(Goal, Word(Present));
    }
}

/// <summary>Feetech STS packets: FF FF id len inst params.. checksum; answers READ with status packets.</summary>
sealed class FeetechBus
{
    readonly Dictionary<byte, Servo> _servos = new();
    readonly List<byte> _rx = new();

    public FeetechBus(int count)
    {
        for (byte id = 1; id <= count; id++) _servos[id] = new Servo(id);
    }

    public void Feed(byte[] buf, int n)
    {
        for (int i = 0; i < n; i++) _rx.Add(buf[i]);
        while (true)
        {
            while (_rx.Count >= 3 && !(_rx[0] == 0xFF && _rx[1] == 0xFF && _rx[2] != 0xFF)) _rx.RemoveAt(0);
            if (_rx.Count < 4 || _rx.Count < 4 + _rx[3]) return;
            var packet = _rx.GetRange(0, 4 + _rx[3]).ToArray();
            _rx.RemoveRange(0, packet.Length);

            int sum = 0;
            for (int i = 2; i < packet.Length - 1; i++) sum += packet[i];
            if ((byte)~sum != packet[packet.Length - 1] || packet.Length < 6)
                Program.Log("dropped packet with bad checksum: " + Hex(packet));
            else
                Handle(packet[2], packet[4], packet.Skip(5).Take(packet.Length - 6).ToArray());
        }
    }

    void Handle(byte id, byte inst, byte[] p)
    {
        _servos.TryGetValue(id, out Servo servo);
        switch (inst)
        {
            case 0x02 when p.Length == 2:
                if (servo == null) { Program.Log("READ id " + id + " (no such servo)"); break; }
                servo.Update();
                var data = servo.Regs.Skip(p[0]).Take(p[1]).ToArray();
                Program.Log($"READ id {id} 0x{p[0]:X2} x{p[1]} -> {Words(data, 0, data.Length)}");
                Reply(id, data);
                break;
            case 0x03 when p.Length >= 2:
                Program.Log($"WRITE id {id} 0x{p[0]:X2} {Words(p, 1, p.Length - 1)}" + (servo == null ? " (no such servo)" : ""));
                // A real STS bus applies a WRITE to broadcast id 0xFE on every servo; here any id
                // without a servo is only logged.
                servo?.Write(p[0], p, 1, p.Length - 1);
                break;
            case 0x83 when p.Length >= 2 && p[1] > 0:
                var text = new StringBuilder($"SYNC WRITE 0x{p[0]:X2}");
                for (int i = 2; i + p[1] < p.Length; i += p[1] + 1)
                {
                    text.Append($"  id {p[i]}: {Words(p, i + 1, p[1])}");
                    if (_servos.TryGetValue(p[i], out Servo s)) s.Write(p[0], p, i + 1, p[1]);
                }
                Program.Log(text.ToString());
                break;
            // PING and every other instruction get no answer here, whereas a real STS servo
            // answers PING with a status packet.
            default:
                Program.Log("ignored: " + Hex(p));
                break;
        }
    }

    static void Reply(byte id, byte[] data)
    {
        var status = new List<byte> { 0xFF, 0xFF, id, (byte)(data.Length + 2), 0 };
        status.AddRange(data);
        int sum = 0;
        for (int i = 2; i < status.Count; i++) sum += status[i];
        status.Add((byte)~sum);
        Program.Send(status.ToArray());
    }

    // Register values as little-endian words (a trailing odd byte alone).
    static string Words(byte[] b, int offset, int count)
    {
        var words = new List<string>();
        for (int i = 0; i < count; i += 2)
            words.Add(i + 1 < count ? (b[offset + i] | b[offset + i + 1] << 8).ToString() : b[offset + i].ToString());
        return string.Join(" ", words);
    }

    static string Hex(byte[] b) => BitConverter.ToString(b).Replace('-', ' ');
}

/// <summary>RoArm ESP32 JSON lines: T:102 moves base/shoulder/elbow/hand (radians), T:105 reports, T:210 torque.</summary>
sealed class RoArm
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly double[] _joints = { 0, 0, Math.PI / 2, Math.PI }; // b, s, e, t at the firmware's initial pose
    readonly string[] _names = { "base", "shoulder", "elbow", "hand" };
    readonly StringBuilder _line = new();
    bool _torque = true;

    public void Feed(byte[] buf, int n)
    {
        foreach (char c in Encoding.ASCII.GetString(buf, 0, n))
        {
            if (c != '\n') { _line.Append(c); continue; }
            string line = _line.ToString().Trim();
            _line.Clear();
            if (line.Length > 0) Handle(line);
        }
    }

    static string Field(string json, string name)
    {
        var m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*([-+0-9.eE]+)");
        return m.Success ? m.Groups[1].Value : null;
    }

    void Handle(string json)
    {
        Program.Log("received " + json);
        switch (Field(json, "T"))
        {
            case "102":
                if (!_torque) { Program.Log("torque is off: not moved"); break; }
                for (int i = 0; i < 4; i++)
                    if (Field(json, _names[i]) is string v) _joints[i] = double.Parse(v, Inv);
                break;
            case "105":
                string reply = "{\"T\":1051,\"b\":" + F(_joints[0]) + ",\"s\":" + F(_joints[1]) +
                               ",\"e\":" + F(_joints[2]) + ",\"t\":" + F(_joints[3]) + "}";
                Program.Log("answered " + reply);
                Program.Send(Encoding.ASCII.GetBytes(reply + "\n"));
                break;
            case "210":
                _torque = Field(json, "cmd") != "0";
                Program.Log("torque " + (_torque ? "on" : "off"));
                break;
            default:
                Program.Log("ignored");
                break;
        }
    }

    static string F(double v) => v.ToString("0.######", Inv);
}
