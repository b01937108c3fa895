// Stand-in for the fo-dicom library (FellowOakDicom), network side: the DICOM upper layer of
// PS3.8 (A-ASSOCIATE, P-DATA-TF, A-RELEASE, A-ABORT) and the DIMSE command set of PS3.7 (group
// 0000, always Implicit VR Little Endian), written from the standard.
using System.Buffers.Binary;
using System.Text;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Writer;

namespace FellowOakDicom.Network;

internal sealed class PresentationContext
{
    public byte Id;
    public string AbstractSyntax = "";
    public List<string> TransferSyntaxes = new();
    /// <summary>The requestor offers the SCP role (the C-STORE sub-operations of a C-GET).</summary>
    public bool ScpRole;
    /// <summary>0 accepted, 3 abstract syntax not supported, 4 no transfer syntax supported.</summary>
    public byte Result = 3;
    public string Accepted = UpperLayer.ImplicitLE;
}

internal sealed record AssociateRequest(string CalledAe, string CallingAe, List<PresentationContext> Contexts);

internal sealed record DimseMessage(byte ContextId, DicomCommand Command, byte[]? Data);

internal sealed class UpperLayer(Stream stream)
{
    public const string ImplicitLE = "1.2.840.10008.1.2", ExplicitLE = "1.2.840.10008.1.2.1";
    private const string AppContext = "1.2.840.10008.3.1.1.1";
    private const uint OurMaxPdu = 65536;

    public uint PeerMaxPdu { get; private set; } = 16384;
    public List<PresentationContext> Contexts { get; private set; } = new();

    public static DicomTransferSyntax Syntax(string uid) =>
        uid == ExplicitLE ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian;

    // ---- association (requestor side) ----

    public async Task RequestAsync(string callingAe, string calledAe, List<PresentationContext> contexts, CancellationToken ct)
    {
        Contexts = contexts;
        var items = new MemoryStream();
        Item(items, 0x10, Ascii(AppContext));
        foreach (var pc in contexts)
        {
            var b = new MemoryStream();
            b.Write([pc.Id, 0, 0, 0]);
            Item(b, 0x30, Ascii(pc.AbstractSyntax));
            foreach (var ts in pc.TransferSyntaxes) Item(b, 0x40, Ascii(ts));
            Item(items, 0x20, b.ToArray());
        }
        var user = UserInfo();
        foreach (var pc in contexts.Where(c => c.ScpRole))
        {
            var uid = Ascii(pc.AbstractSyntax);
            var r = new byte[uid.Length + 4];
            BinaryPrimitives.WriteUInt16BigEndian(r, (ushort)uid.Length);
            uid.CopyTo(r, 2);
            r[^1] = 1; // SCU role 0, SCP role 1
            Item(user, 0x54, r);
        }
        Item(items, 0x50, user.ToArray());
        await WritePduAsync(0x01, AssociateBody(calledAe, callingAe, items.ToArray()), ct);

        var (type, body) = await ReadPduAsync(ct);
        switch (type)
        {
            case 0x02:
                foreach (var (t, v) in Items(body, 68))
                {
                    if (t == 0x21 && contexts.FirstOrDefault(c => c.Id == v[0]) is { } pc)
                    {
                        pc.Result = v[2];
                        pc.Accepted = Items(v, 4).Where(i => i.Type == 0x40).Select(i => Text(i.Value)).FirstOrDefault() ?? ImplicitLE;
                    }
                    else if (t == 0x50) ReadUserInfo(v);
                }
                return;
            case 0x03:
                throw new DicomAssociationRejectedException(body[1], body[2], body[3]);
            case 0x07:
                throw new DicomAssociationAbortedException(body[2], body[3]);
            default:
                await AbortAsync(2);
                throw new DicomAssociationAbortedException(2, 2);
        }
    }

    public async Task ReleaseAsync(CancellationToken ct)
    {
        await WritePduAsync(0x05, new byte[4], ct);
        while (true)
        {
            var (type, body) = await ReadPduAsync(ct);
            if (type == 0x06) return;
            if (type == 0x07) throw new DicomAssociationAbortedException(body[2], body[3]);
        }
    }

    public async Task AbortAsync(byte reason = 0)
    {
        try { await WritePduAsync(0x07, [0, 0, (byte)(reason == 0 ? 0 : 2), reason], CancellationToken.None); }
        catch (IOException) { }
    }

    // ---- association (acceptor side) ----

    public async Task<AssociateRequest> ReadRequestAsync(CancellationToken ct)
    {
        var (type, body) = await ReadPduAsync(ct);
        if (type != 0x01)
        {
            await AbortAsync(2);
            throw new DicomAssociationAbortedException(2, 2);
        }
        var contexts = new List<PresentationContext>();
        foreach (var (t, v) in Items(body, 68))
        {
            if (t == 0x20)
            {
                var sub = Items(v, 4).ToList();
                contexts.Add(new PresentationContext
                {
                    Id = v[0],
                    AbstractSyntax = sub.Where(i => i.Type == 0x30).Select(i => Text(i.Value)).FirstOrDefault() ?? "",
                    TransferSyntaxes = sub.Where(i => i.Type == 0x40).Select(i => Text(i.Value)).ToList(),
                });
            }
            else if (t == 0x50) ReadUserInfo(v);
        }
        Contexts = contexts;
        return new AssociateRequest(Text(body[4..20]), Text(body[20..36]), contexts);
    }

    public Task AcceptAsync(AssociateRequest rq, CancellationToken ct)
    {
        var items = new MemoryStream();
        Item(items, 0x10, Ascii(AppContext));
        foreach (var pc in rq.Contexts)
        {
            var b = new MemoryStream();
            b.Write([pc.Id, 0, pc.Result, 0]);
            Item(b, 0x40, Ascii(pc.Accepted));
            Item(items, 0x21, b.ToArray());
        }
        Item(items, 0x50, UserInfo().ToArray());
        return WritePduAsync(0x02, AssociateBody(rq.CalledAe, rq.CallingAe, items.ToArray()), ct);
    }

    public Task RejectAsync(DicomRejectReason reason, CancellationToken ct) =>
        WritePduAsync(0x03, [0, 1, 1, reason switch
        {
            DicomRejectReason.CallingAENotRecognized => 3,
            DicomRejectReason.CalledAENotRecognized => 7,
            DicomRejectReason.ApplicationContextNotSupported => 2,
            _ => 1,
        }], ct);

    // ---- DIMSE messages over P-DATA-TF ----

    public async Task SendAsync(byte contextId, DicomCommand command, DicomDataset? data, CancellationToken ct)
    {
        byte[]? bytes = null;
        if (data != null)
        {
            var ms = new MemoryStream();
            DicomWriter.WriteDataset(ms, data, Syntax(Contexts.First(c => c.Id == contextId).Accepted));
            bytes = ms.ToArray();
        }
        command.Set(DicomCommand.DataSetType, (ushort)(bytes == null ? 0x0101 : 0x0000));
        await SendPdvsAsync(contextId, command.Encode(), true, ct);
        if (bytes != null) await SendPdvsAsync(contextId, bytes, false, ct);
    }

    public DicomDataset? Decode(DimseMessage m) =>
        m.Data == null ? null
            : new DicomReader(new MemoryStream(m.Data), null).ReadBody(Syntax(Contexts.First(c => c.Id == m.ContextId).Accepted));

    /// <summary>The next DIMSE message; null when the peer released the association (answered here).</summary>
    public async Task<DimseMessage?> ReceiveAsync(CancellationToken ct)
    {
        var command = new MemoryStream();
        MemoryStream? data = null;
        DicomCommand? parsed = null;
        while (true)
        {
            var (type, body) = await ReadPduAsync(ct);
            if (type == 0x05)
            {
                await WritePduAsync(0x06, new byte[4], ct);
                return null;
            }
            if (type == 0x07) throw new DicomAssociationAbortedException(body[2], body[3]);
            if (type != 0x04)
            {
                await AbortAsync(2);
                throw new DicomAssociationAbortedException(2, 2);
            }
            for (var off = 0; off + 6 <= body.Length;)
            {
                var len = (int)BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(off));
                var pc = body[off + 4];
                var header = body[off + 5];
                var fragment = body.AsSpan(off + 6, len - 2);
                off += 4 + len;
                if ((header & 1) != 0)
                {
                    command.Write(fragment);
                    if ((header & 2) == 0) continue;
                    parsed = DicomCommand.Parse(command.ToArray());
                    if (!parsed.HasDataset) return new DimseMessage(pc, parsed, null);
                    data = new MemoryStream();
                }
                else
                {
                    (data ??= new MemoryStream()).Write(fragment);
                    if ((header & 2) != 0 && parsed != null) return new DimseMessage(pc, parsed, data.ToArray());
                }
            }
        }
    }

    private async Task SendPdvsAsync(byte contextId, byte[] bytes, bool command, CancellationToken ct)
    {
        var max = (int)Math.Min(PeerMaxPdu == 0 ? OurMaxPdu : PeerMaxPdu, 1 << 20) - 6;
        for (var off = 0; ;)
        {
            var n = Math.Min(max, bytes.Length - off);
            var last = off + n == bytes.Length;
            var body = new byte[6 + n];
            BinaryPrimitives.WriteUInt32BigEndian(body, (uint)n + 2);
            body[4] = contextId;
            body[5] = (byte)((command ? 1 : 0) | (last ? 2 : 0));
            bytes.AsSpan(off, n).CopyTo(body.AsSpan(6));
            await WritePduAsync(0x04, body, ct);
            off += n;
            if (last) return;
        }
    }

    // ---- PDU and item coding ----

    private async Task<(byte Type, byte[] Body)> ReadPduAsync(CancellationToken ct)
    {
        var header = new byte[6];
        await stream.ReadExactlyAsync(header, ct);
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2))];
        await stream.ReadExactlyAsync(body, ct);
        return (header[0], body);
    }

    private async Task WritePduAsync(byte type, byte[] body, CancellationToken ct)
    {
        var pdu = new byte[6 + body.Length];
        pdu[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(pdu.AsSpan(2), (uint)body.Length);
        body.CopyTo(pdu, 6);
        await stream.WriteAsync(pdu, ct);
        await stream.FlushAsync(ct);
    }

    private static byte[] AssociateBody(string calledAe, string callingAe, byte[] items)
    {
        var body = new byte[68 + items.Length];
        body[1] = 1; // protocol version
        Encoding.ASCII.GetBytes(calledAe.PadRight(16)[..16]).CopyTo(body, 4);
        Encoding.ASCII.GetBytes(callingAe.PadRight(16)[..16]).CopyTo(body, 20);
        items.CopyTo(body, 68);
        return body;
    }

    private static MemoryStream UserInfo()
    {
        var user = new MemoryStream();
        var max = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(max, OurMaxPdu);
        Item(user, 0x51, max);
        Item(user, 0x52, Ascii(DicomUID.ImplementationClassUID.UID));
        return user;
    }

    private void ReadUserInfo(byte[] value)
    {
        foreach (var (t, v) in Items(value, 0))
            if (t == 0x51 && v.Length == 4) PeerMaxPdu = BinaryPrimitives.ReadUInt32BigEndian(v);
    }

    private static void Item(Stream s, byte type, byte[] value)
    {
        s.Write([type, 0, (byte)(value.Length >> 8), (byte)value.Length]);
        s.Write(value);
    }

    private static IEnumerable<(byte Type, byte[] Value)> Items(byte[] b, int off)
    {
        while (off + 4 <= b.Length)
        {
            var len = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(off + 2));
            yield return (b[off], b[(off + 4)..(off + 4 + len)]);
            off += 4 + len;
        }
    }

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    private static string Text(byte[] b) => Encoding.ASCII.GetString(b).Trim(' ', '\0');
}

/// <summary>A DIMSE command set: group 0000 elements, encoded in Implicit VR Little Endian.</summary>
internal sealed class DicomCommand
{
    public const ushort AffectedSopClass = 0x0002, CommandField = 0x0100, MessageId = 0x0110,
        RespondedTo = 0x0120, MoveDestination = 0x0600, Priority = 0x0700, DataSetType = 0x0800,
        Status = 0x0900, AffectedSopInstance = 0x1000, Completed = 0x1021, Failed = 0x1022;

    private readonly SortedDictionary<ushort, byte[]> _e = new();

    public bool HasDataset => Get(DataSetType) != 0x0101;

    public void Set(ushort element, ushort value)
    {
        var b = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, value);
        _e[element] = b;
    }

    /// <summary>UIDs are padded with a zero byte, other text with a space.</summary>
    public void Set(ushort element, string value, bool uid = false) =>
        _e[element] = Encoding.ASCII.GetBytes(value.Length % 2 == 0 ? value : value + (uid ? "\0" : " "));

    public ushort Get(ushort element) =>
        _e.TryGetValue(element, out var b) && b.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(b) : (ushort)0;

    public string GetText(ushort element) =>
        _e.TryGetValue(element, out var b) ? Encoding.ASCII.GetString(b).Trim(' ', '\0') : "";

    public byte[] Encode()
    {
        var ms = new MemoryStream();
        void Element(ushort el, byte[] v)
        {
            var h = new byte[8];
            BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(2), el);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), (uint)v.Length);
            ms.Write(h);
            ms.Write(v);
        }
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)_e.Values.Sum(v => 8 + v.Length));
        Element(0x0000, length);
        foreach (var (el, v) in _e) Element(el, v);
        return ms.ToArray();
    }

    public static DicomCommand Parse(byte[] b)
    {
        var c = new DicomCommand();
        for (var off = 0; off + 8 <= b.Length;)
        {
            var el = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(off + 2));
            var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(off + 4));
            if (el != 0) c._e[el] = b[(off + 8)..(off + 8 + len)];
            off += 8 + len;
        }
        return c;
    }

    /// <summary>The response to a request: same context, message id and SOP class.</summary>
    public static DicomCommand ResponseTo(DicomCommand rq, DicomStatus status)
    {
        var c = new DicomCommand();
        c.Set(CommandField, (ushort)(rq.Get(CommandField) | 0x8000));
        c.Set(RespondedTo, rq.Get(MessageId));
        c.Set(AffectedSopClass, rq.GetText(AffectedSopClass), true);
        if (rq.GetText(AffectedSopInstance) is { Length: > 0 } instance) c.Set(AffectedSopInstance, instance, true);
        c.Set(Status, status.Code);
        return c;
    }
}
