using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Valvalix.Patch;

/// <summary>
/// FastCDC — content-defined chunking with a Gear rolling hash (Xia et al., FAST '16). Cut points follow
/// the <em>content</em>, so an insertion early in a file moves its own chunk boundaries and nothing else.
/// </summary>
/// <remarks>
/// The hash and the two masks are FastCDC's. Everything wrapping them is ours: the chunk sizes, the
/// unrolled scan, the buffered streaming reader.
/// </remarks>
public sealed class FastCdc
{
    /// <summary>Default minimum chunk size.</summary>
    public const int MinSize = 256 * 1024;

    /// <summary>The expected (average) chunk size.</summary>
    public const int AvgSize = 1024 * 1024;

    /// <summary>The hard ceiling — no chunk is ever longer, even if its contents look unique.</summary>
    public const int MaxSize = 4 * 1024 * 1024;

    /// <summary>Normalization level 2: the two masks straddle the target's bit width by exactly this
    /// many bits, pulling the chunk-size distribution in tight around the target.</summary>
    public const int NormalizationLevel = 2;

    /// <summary>Small mask — hard to hit, so we hit it rarely while a chunk is still short.</summary>
    private readonly ulong maskS;

    /// <summary>Large mask — easy to hit once a chunk is already at least average length.</summary>
    private readonly ulong maskL;

    public int Min { get; }
    public int Avg { get; }
    public int Max { get; }

    public FastCdc(int min, int avg, int max)
    {
        // The 64 floor makes avg at least 64, so bits is at least 6 and maskL keeps at least 4
        // bits. A zero mask would match at every position and cut every chunk at Min.
        if (min < 64 || min > avg || avg > max || !int.IsPow2(avg))
            throw new ArgumentException("FastCdc needs 64 <= min <= avg <= max with avg a power of two.");
        Min = min; Avg = avg; Max = max;
        // Example: avg = 1 MiB gives bits = 20, so maskS takes the top 22 bits and maskL the top
        // 18. Each tested position then matches with odds of about 1 in 2^22 below the average and
        // 1 in 2^18 past it.
        int bits = int.Log2(avg);
        maskS = TopBits(bits + NormalizationLevel);
        maskL = TopBits(bits - NormalizationLevel);
    }

    /// <summary>A mask with the top n bits set; zero when n is not positive.</summary>
    private static ulong TopBits(int n)
    {
        // This guard is needed because a ulong shift count is taken mod 64. Without it, n = 0
        // would shift by 64 and return ulong.MaxValue instead of zero.
        if (n <= 0) return 0;
        return ulong.MaxValue << (64 - n);
    }

    /// <summary>
    /// Length of the chunk starting at <paramref name="data"/>[0]. Positions below <see cref="Min"/> aren't
    /// tested at all, positions below <see cref="Avg"/> only see the small mask, and anything still
    /// unmatched at <see cref="Max"/> is cut regardless.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int Cut(ReadOnlySpan<byte> data)
    {
        int n = data.Length;
        // Data no longer than Min becomes one whole chunk; an empty span returns 0.
        if (n <= Min) return n;
        if (n > Max) n = Max;

        // When the data ends before Avg, this clamp stops the strict phase at n so no read goes
        // past the span.
        int avg = Avg < n ? Avg : n;          // where the mask stops being this strict
        ulong h = 0;
        // These reads skip bounds checks. Every data index stays below n, which is at most
        // data.Length. Gear is indexed by a byte value, so it must hold an entry for every value
        // 0..255.
        ref byte x = ref MemoryMarshal.GetReference(data);
        ref ulong gear = ref MemoryMarshal.GetArrayDataReference(Gear);

        // The hash starts from zero at Min, so bytes before Min never affect where this chunk is
        // cut.
        int i = Min;
        ulong m = maskS;

        // This loop is unrolled by two. i + 1 < avg keeps both reads below avg, and the
        // single-step loop that follows takes an odd leftover. Returning i + 1 puts the matching
        // byte at the end of the chunk.
        for (; i + 1 < avg; i += 2)           // below the average: the strict mask
        {
            h = (h << 1) + Unsafe.Add(ref gear, Unsafe.Add(ref x, i));
            if ((h & m) == 0) return i + 1;
            h = (h << 1) + Unsafe.Add(ref gear, Unsafe.Add(ref x, i + 1));
            if ((h & m) == 0) return i + 2;
        }
        for (; i < avg; i++)
        {
            h = (h << 1) + Unsafe.Add(ref gear, Unsafe.Add(ref x, i));
            if ((h & m) == 0) return i + 1;
        }

        // h carries over unchanged, so only the mask changes at the average.
        m = maskL;
        for (; i + 1 < n; i += 2)             // at or past the average: the loose mask, closes the tail
        {
            h = (h << 1) + Unsafe.Add(ref gear, Unsafe.Add(ref x, i));
            if ((h & m) == 0) return i + 1;
            h = (h << 1) + Unsafe.Add(ref gear, Unsafe.Add(ref x, i + 1));
            if ((h & m) == 0) return i + 2;
        }
        for (; i < n; i++)
        {
            h = (h << 1) + Unsafe.Add(ref gear, Unsafe.Add(ref x, i));
            if ((h & m) == 0) return i + 1;
        }
        // No match was found: cut at Max, or at the end of the data when it is shorter.
        return n;
    }

    /// <summary>
    /// Wraps a stream so it can be cut into chunks one at a time with a small working buffer — never the
    /// whole stream.
    /// </summary>
    public StreamChunker Open(Stream stream) => new(stream, this);

    /// <summary>
    /// 256 KiB minimum, 1 MiB average, 4 MiB ceiling.
    /// </summary>
    public static readonly FastCdc Default = new(MinSize, AvgSize, MaxSize);

    /// <summary>The Gear hash's per-byte constants.</summary>
    internal static readonly ulong[] Gear =
    [
        7362020093182723919, 11084063622901101451, 10298858526073640279, 8791436204877074129, 8867271819722176739,
        10778776598552768937, 6013508010898493680, 8712693163872058827, 10695637687217010458, 14635304001758984589,
        17293739241417584724, 7054977876509028303, 9707300217079503488, 14155877566645745944, 16031013235323122245,
        7617696107816845475, 10742571136210205, 6417782137379339832, 3699722580595015270, 9271720360070528998,
        7368827764886248227, 13244241102182995994, 2065798634916138382, 16163017303835678270, 5598286893814321013,
        10796374801389257927, 6594456757017849507, 297717730627748613, 10054790604610130455, 3877091568083343077,
        1802292920787428564, 7748168090485970506, 17658611367281225584, 5987791173806367167, 172654313409038164,
        13400501501842903026, 10526092776122976601, 5827735813957753280, 2325122505225057313, 9922364069052088690,
        5831757162286442649, 15562248351445971166, 9835491258524060336, 3719812712882380451, 9548101570866654547,
        18445251476631061654, 14892245917347034666, 6216018812865661286, 6329690091467316097, 17825222903314989480,
        1422000491369432757, 7547274859567133934, 1221550581356017226, 8260515427987861905, 14928256265664293991,
        11626574286910087554, 16718205312560389720, 4398511684771937943, 2367887853084121439, 1187331493703662838,
        7468398066916344327, 5634844294523951691, 8733959458936175763, 4231464505693727538, 3498706343803115861,
        2216394070079090181, 12243590339795216946, 17367256265728856827, 13920926181544111170, 15535457910838360094,
        5179635438499725783, 2260186739738779090, 3727577563252584004, 7658564375101607650, 3444292280988266708,
        9508364469370221966, 9156366701490717392, 14997671223848760623, 18140945574059054879, 2366959569701616116,
        15416289210372486225, 17345651374957696228, 11514720624648892339, 13087856848645010177, 16073944015765711,
        5175077291361429820, 3738095963322881373, 12397537612219385423, 2781766824813250600, 11068798763480253307,
        15314050073167921590, 4950013777997737850, 14656233525442347904, 12369286330206429887, 2856735062754618458,
        698120629954692136, 17027210795001671454, 4449225346980339131, 3684018074721859692, 15121091954903323089,
        1936063965634162834, 5663855916409123807, 16413675586302389059, 13900300161503077079, 16727939766761390746,
        2094478556218639355, 15114231525203494201, 15067942765549430764, 447754443274265623, 6625930472687915276,
        4063847059178798577, 2948694386654356962, 8567596515680560652, 13405210587711072425, 18156789890960426596,
        5178202701309288177, 372481309327295555, 1762163247501898859, 16410478252664676123, 1179585517328459927,
        3167543318907129833, 8982103446451825459, 786080264410762803, 12637826119175939642, 6449039880407279838,
        4429280462915440572, 1908813128870146027, 15938636977559078536, 17266547419313952196, 7432251769713540632,
        15771614200230569825, 1199117707340245686, 8530846178295019935, 4115014753690070853, 2462488568564456793,
        14775208066210777001, 6472037240537484995, 10565463994139004190, 7077146075453387815, 342460210947815417,
        16682587842527196005, 516799344637169302, 18234785742541007024, 5448017841670865406, 1045061417049913016,
        15604578963491735115, 955256473083441450, 5647122591113355339, 9550520305611334315, 3070021492058666676,
        3948458009402205995, 8866345428633254759, 17861488875670941858, 11785820331986069073, 4703964686433947576,
        3637979060677979115, 1455103722688674869, 10023891870120838560, 13951023602453213254, 17474305573588778429,
        1753194580485487019, 7153531481367151009, 4089329710275257466, 2253955275317560577, 13280990411542695201,
        12577740817167403298, 2711752027226097756, 6649074662783528716, 10431086732367240307, 14775578068779904746,
        16585663148895332470, 3022434929402800887, 8110204455801102185, 5418337829087898753, 13269274523633303411,
        187308042977395530, 5498035094696752578, 2006524413661953436, 10976969421250730803, 11974563367167878103,
        6876203245138941412, 17875678299438432123, 964495960290132204, 5386370289607431362, 10412211893573688387,
        9943883083143948779, 16358123525432668453, 5371775623831766464, 12650713895715076197, 6682801333999934364,
        2631312155194783671, 15535290490202885467, 9300107416604022929, 15900547985622335453, 4008879052313064380,
        733014829279792486, 6524666116928462750, 7281820771048635132, 10132783511254435359, 17552840753430620550,
        121380925785110458, 12698971615737258807, 18089759508872374181, 16099849751136905841, 3848230063460015446,
        3493850170780888545, 8631666140261535064, 8227053052231073968, 18440728657763756498, 8203898177522349861,
        14843171610568507685, 14396044839203587343, 2643244475972008719, 12623898999832610825, 5513036488573403695,
        10089679846362628747, 17447204880112278561, 4160181142166014719, 5788297226444744361, 179150138552375231,
        14957069946684940489, 8970532063414771644, 669577382612855531, 7708490113471954064, 11024093591671402174,
        381249452307080854, 9147618458026069054, 1428207148791236823, 18046895881530724286, 14643572686442341784,
        13403065194382896663, 7122957813618604817, 13385351120991253792, 17383637027812484586, 13563361893690940891,
        16988004495361999663, 13190095473978034282, 2347498878890789304, 11296223234669301456, 15416513753398773069,
        15081968664922279660, 17984802379675685677, 4715763071249967887, 2895205286356284605, 1371964228892331712,
        6386701068705980980, 15832366397537187015, 7771944024646435605, 13496446589406412439, 2876196403121417449,
        11659982854895235017, 16481721388345986693, 3467918047252505905, 15615792385360611585, 5333074992367169422,
        4650922165489318825
    ];
}

/// <summary>Buffered, incremental chunking over a non-seekable stream.</summary>
public sealed class StreamChunker
{
    private readonly Stream stream;
    private readonly FastCdc cdc;
    private readonly byte[] buffer;
    private int start, end;                   // unconsumed region [start, end)
    private bool eof;

    /// <summary>
    /// The stream is read but never disposed here; the caller keeps ownership.
    /// </summary>
    public StreamChunker(Stream stream, FastCdc? cdc = null)
    {
        this.stream = stream;
        this.cdc = cdc ?? FastCdc.Default;
        // Four times Max means the compaction in Fill moves data rarely. The buffer must hold at
        // least Max bytes so Cut can always be given a full window.
        buffer = new byte[this.cdc.Max * 4];
    }

    /// <summary>Bytes consumed so far — where the next chunk starts in the original stream.</summary>
    public long Position { get; private set; }

    /// <summary>
    /// The next chunk, or false at end of stream. A chunk is never longer than <see cref="FastCdc.Max"/>,
    /// and never shorter than <see cref="FastCdc.Min"/> except for the final one.
    /// </summary>
    public bool TryNext(out ReadOnlyMemory<byte> chunk)
    {
        // The buffer is refilled whenever fewer than Max bytes are left. Before end of stream, Cut
        // therefore always sees a full Max window, so cut points depend on content and not on how
        // Read happened to split the stream.
        if (end - start < cdc.Max && !eof) Fill();
        if (start == end)
        {
            chunk = default;
            return false;
        }
        int len = cdc.Cut(buffer.AsSpan(start, end - start));
        chunk = buffer.AsMemory(start, len);   // backed by memory that stays valid until the next call
        // The returned chunk points into buffer. Fill later shifts bytes within it, so callers
        // must copy any chunk they keep past the next call.
        start += len;
        Position += len;
        return true;
    }

    private void Fill()
    {
        // This step moves the unconsumed bytes to the front, making room at the tail for more
        // reads.
        if (start > 0) { Buffer.BlockCopy(buffer, start, buffer, 0, end - start); end -= start; start = 0; }
        // Read may return fewer bytes than asked for, so reading repeats until the buffer is full.
        // A return of 0 marks end of stream, after which no more reads are attempted.
        while (!eof && end < buffer.Length)
        {
            int read = stream.Read(buffer, end, buffer.Length - end);
            if (read == 0) { eof = true; break; }
            end += read;
        }
    }
}
