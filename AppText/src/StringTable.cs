/*
 * Holds 191 text values packed end to end in one byte array and hands each out through its own
 * numbered getter, decoding it from UTF-8 the first time it is asked for. The static constructor
 * runs once, before any getter, and unmasks the whole array in place by XOR with each byte's
 * position and the constant 170; it then allocates an empty cache with one slot per getter. Each
 * getter checks its slot in CachedStrings and, while the slot is still null, passes its slot
 * number, byte offset and byte count to Decode, which converts that slice, stores the string and
 * returns it. The two static arrays are the only shared state, and every getter depends on the
 * unmasking having finished before Decode reads any bytes.
 */
using System.Text;


namespace App.Text
{
    /// <summary>
    /// Declares only static members, and nothing here creates an instance. The layout attribute
    /// controls how instance fields are arranged and how strings are marshaled for interop, and
    /// this class declares no instance fields for it to act on.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto,CharSet=global::System.Runtime.InteropServices.CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Starts out masked, exactly as the static constructor writes it, and the constructor's
        /// loop turns it into plain UTF-8 in place. After that, getters read fixed slices of it by
        /// offset and count. The field is internal and not readonly, so any code in the assembly
        /// can replace or change it. A getter whose slot is still empty will then decode whatever
        /// bytes sit at its fixed offset.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// One slot per getter, indexed by the number in the getter's name. A null slot means the
        /// segment has not been decoded yet, so each segment is decoded once unless something
        /// stores null back into its slot. The length of 191 must reach the highest getter index,
        /// 190. A shorter array makes that getter throw IndexOutOfRangeException before it ever
        /// calls Decode.
        /// </summary>
        internal static string[] CachedStrings;
        /// <summary>
        /// Converts count bytes starting at offset into a string, caches it under index and returns
        /// it, so the calling getter's null-coalescing check finds the slot filled on its next
        /// call. Offset and count must stay inside EncodedBytes; otherwise GetString throws
        /// ArgumentOutOfRangeException and nothing is cached. Count is a byte count, not a
        /// character count. A slice holding multi-byte sequences yields a shorter string, and a
        /// slice that cuts a sequence apart yields replacement characters at the cut.
        /// </summary>
        private static string Decode(int index,int offset,int count)
        {
            // Reads the array as it is at call time. The static constructor has already unmasked
            // it, because the runtime runs that constructor before any static method of the class,
            // so this decodes the plain bytes.
            string text=global::System.Text.Encoding.UTF8.GetString(EncodedBytes,offset,count);
            // Stores before returning, so later calls to the same getter return this same string
            // instance. If two threads reach an empty slot together, each decodes and stores an
            // equal string, and whichever store lands last is kept.
            CachedStrings[index]=text;
            return text;
        }
        /// <summary>
        /// Reads the first 32 bytes, positions 0 through 31. On the first call the slot is null, so
        /// Decode runs; later calls return the cached string without touching EncodedBytes. Each
        /// getter's offset equals the previous getter's offset plus its count, which is how the
        /// slices tile the array without gaps or overlap. Here 0 + 32 = 32 gives the next offset.
        /// </summary>
        public static string GetSegment0()
        {
            return CachedStrings[0]??Decode(0,0,32);
        }
        /// <summary>
        /// The only zero-length slice: Decode(1, 32, 0) produces an empty string. An empty string
        /// is not null, so it is cached like any other result, and the ?? check skips Decode on
        /// every later call.
        /// </summary>
        public static string GetSegment1()
        {
            return CachedStrings[1]??Decode(1,32,0);
        }
        /// <summary>
        /// Starts at 32, the same offset as segment 1, because that segment used no bytes. Its 4
        /// bytes are positions 32 to 35, and 32 + 4 = 36 is where segment 3 begins.
        /// </summary>
        public static string GetSegment2()
        {
            return CachedStrings[2]??Decode(2,32,4);
        }
        /// <summary>
        /// Eleven bytes, positions 36 through 46; 36 + 11 = 47 is the offset segment 4 uses.
        /// </summary>
        public static string GetSegment3()
        {
            return CachedStrings[3]??Decode(3,36,11);
        }
        /// <summary>
        /// Positions 47 to 50; 47 + 4 = 51 starts segment 5, which runs ten bytes to 60.
        /// </summary>
        public static string GetSegment4()
        {
            return CachedStrings[4]??Decode(4,47,4);
        }
        public static string GetSegment5()
        {
            return CachedStrings[5]??Decode(5,51,10);
        }
        public static string GetSegment6()
        {
            return CachedStrings[6]??Decode(6,61,9);
        }
        /// <summary>
        /// Two bytes at 70 and 71. If they form one two-byte UTF-8 sequence, the result is a single
        /// character, so the string's length and the byte count differ.
        /// </summary>
        public static string GetSegment7()
        {
            return CachedStrings[7]??Decode(7,70,2);
        }
        /// <summary>
        /// A one-byte slice at position 72. A single byte decodes to one character, which is a
        /// replacement character when that byte is not a complete UTF-8 sequence on its own.
        /// </summary>
        public static string GetSegment8()
        {
            return CachedStrings[8]??Decode(8,72,1);
        }
        /// <summary>
        /// Twelve bytes from 73, ending at 84; 73 + 12 = 85 starts segment 10.
        /// </summary>
        public static string GetSegment9()
        {
            return CachedStrings[9]??Decode(9,73,12);
        }
        public static string GetSegment10()
        {
            return CachedStrings[10]??Decode(10,85,2);
        }
        public static string GetSegment11()
        {
            return CachedStrings[11]??Decode(11,87,5);
        }
        public static string GetSegment12()
        {
            return CachedStrings[12]??Decode(12,92,4);
        }
        public static string GetSegment13()
        {
            return CachedStrings[13]??Decode(13,96,8);
        }
        public static string GetSegment14()
        {
            return CachedStrings[14]??Decode(14,104,8);
        }
        public static string GetSegment15()
        {
            return CachedStrings[15]??Decode(15,112,7);
        }
        public static string GetSegment16()
        {
            return CachedStrings[16]??Decode(16,119,7);
        }
        public static string GetSegment17()
        {
            return CachedStrings[17]??Decode(17,126,6);
        }
        public static string GetSegment18()
        {
            return CachedStrings[18]??Decode(18,132,9);
        }
        /// <summary>
        /// Another single byte, at 141; segment 20 follows at 142 with five bytes, ending at 146.
        /// </summary>
        public static string GetSegment19()
        {
            return CachedStrings[19]??Decode(19,141,1);
        }
        public static string GetSegment20()
        {
            return CachedStrings[20]??Decode(20,142,5);
        }
        /// <summary>
        /// Segments 21 and 22 are one byte each, at 147 and 148, and segment 23 then starts at 149.
        /// </summary>
        public static string GetSegment21()
        {
            return CachedStrings[21]??Decode(21,147,1);
        }
        public static string GetSegment22()
        {
            return CachedStrings[22]??Decode(22,148,1);
        }
        public static string GetSegment23()
        {
            return CachedStrings[23]??Decode(23,149,10);
        }
        public static string GetSegment24()
        {
            return CachedStrings[24]??Decode(24,159,7);
        }
        public static string GetSegment25()
        {
            return CachedStrings[25]??Decode(25,166,4);
        }
        /// <summary>
        /// Eighteen bytes from 170 through 187; 170 + 18 = 188 is segment 27's offset.
        /// </summary>
        public static string GetSegment26()
        {
            return CachedStrings[26]??Decode(26,170,18);
        }
        public static string GetSegment27()
        {
            return CachedStrings[27]??Decode(27,188,12);
        }
        /// <summary>
        /// Thirty-six bytes, 200 through 235, ending just where segment 29 begins at 236.
        /// </summary>
        public static string GetSegment28()
        {
            return CachedStrings[28]??Decode(28,200,36);
        }
        public static string GetSegment29()
        {
            return CachedStrings[29]??Decode(29,236,10);
        }
        /// <summary>
        /// Bytes 246 through 259. Position 256 lies inside this slice and was unmasked with the
        /// same key as position 0, 170, because 256 has a zero low byte.
        /// </summary>
        public static string GetSegment30()
        {
            return CachedStrings[30]??Decode(30,246,14);
        }
        public static string GetSegment31()
        {
            return CachedStrings[31]??Decode(31,260,16);
        }
        /// <summary>
        /// The longest slice in the table, 137 bytes, from 276 through 412. Its result is still
        /// cached after one decode, like every other segment; 276 + 137 = 413 starts segment 33.
        /// </summary>
        public static string GetSegment32()
        {
            return CachedStrings[32]??Decode(32,276,137);
        }
        /// <summary>
        /// Sixty-three bytes from 413; 413 + 63 = 476, where segment 34 starts its 78 bytes.
        /// </summary>
        public static string GetSegment33()
        {
            return CachedStrings[33]??Decode(33,413,63);
        }
        public static string GetSegment34()
        {
            return CachedStrings[34]??Decode(34,476,78);
        }
        public static string GetSegment35()
        {
            return CachedStrings[35]??Decode(35,554,12);
        }
        public static string GetSegment36()
        {
            return CachedStrings[36]??Decode(36,566,15);
        }
        /// <summary>
        /// Ninety bytes, positions 581 through 670; segment 38 picks up at 671.
        /// </summary>
        public static string GetSegment37()
        {
            return CachedStrings[37]??Decode(37,581,90);
        }
        public static string GetSegment38()
        {
            return CachedStrings[38]??Decode(38,671,15);
        }
        public static string GetSegment39()
        {
            return CachedStrings[39]??Decode(39,686,51);
        }
        public static string GetSegment40()
        {
            return CachedStrings[40]??Decode(40,737,12);
        }
        /// <summary>
        /// Eighty-seven bytes from 749 through 835; 749 + 87 = 836 for segment 42.
        /// </summary>
        public static string GetSegment41()
        {
            return CachedStrings[41]??Decode(41,749,87);
        }
        public static string GetSegment42()
        {
            return CachedStrings[42]??Decode(42,836,15);
        }
        public static string GetSegment43()
        {
            return CachedStrings[43]??Decode(43,851,15);
        }
        public static string GetSegment44()
        {
            return CachedStrings[44]??Decode(44,866,12);
        }
        /// <summary>
        /// Thirty-six bytes from 878 through 913; segment 46 starts at 914.
        /// </summary>
        public static string GetSegment45()
        {
            return CachedStrings[45]??Decode(45,878,36);
        }
        public static string GetSegment46()
        {
            return CachedStrings[46]??Decode(46,914,9);
        }
        public static string GetSegment47()
        {
            return CachedStrings[47]??Decode(47,923,30);
        }
        public static string GetSegment48()
        {
            return CachedStrings[48]??Decode(48,953,28);
        }
        public static string GetSegment49()
        {
            return CachedStrings[49]??Decode(49,981,31);
        }
        public static string GetSegment50()
        {
            return CachedStrings[50]??Decode(50,1012,12);
        }
        /// <summary>
        /// Begins at 1024. The unmasking key there is back to 170, because 1024 has a zero low byte
        /// and the cast keeps only the low eight bits of 1024 ^ 170.
        /// </summary>
        public static string GetSegment51()
        {
            return CachedStrings[51]??Decode(51,1024,9);
        }
        public static string GetSegment52()
        {
            return CachedStrings[52]??Decode(52,1033,42);
        }
        /// <summary>
        /// Seventy-five bytes from 1075 through 1149; 1075 + 75 = 1150.
        /// </summary>
        public static string GetSegment53()
        {
            return CachedStrings[53]??Decode(53,1075,75);
        }
        public static string GetSegment54()
        {
            return CachedStrings[54]??Decode(54,1150,14);
        }
        public static string GetSegment55()
        {
            return CachedStrings[55]??Decode(55,1164,12);
        }
        public static string GetSegment56()
        {
            return CachedStrings[56]??Decode(56,1176,7);
        }
        public static string GetSegment57()
        {
            return CachedStrings[57]??Decode(57,1183,5);
        }
        public static string GetSegment58()
        {
            return CachedStrings[58]??Decode(58,1188,6);
        }
        public static string GetSegment59()
        {
            return CachedStrings[59]??Decode(59,1194,5);
        }
        public static string GetSegment60()
        {
            return CachedStrings[60]??Decode(60,1199,11);
        }
        /// <summary>
        /// Three bytes, 1210 to 1212. Segment 62 takes the next three, 1213 to 1215, so the two
        /// never share a byte.
        /// </summary>
        public static string GetSegment61()
        {
            return CachedStrings[61]??Decode(61,1210,3);
        }
        public static string GetSegment62()
        {
            return CachedStrings[62]??Decode(62,1213,3);
        }
        /// <summary>
        /// Forty-two bytes from 1216; segment 64 then takes 1258 to 1261, and segment 65 the single
        /// byte at 1262.
        /// </summary>
        public static string GetSegment63()
        {
            return CachedStrings[63]??Decode(63,1216,42);
        }
        public static string GetSegment64()
        {
            return CachedStrings[64]??Decode(64,1258,4);
        }
        public static string GetSegment65()
        {
            return CachedStrings[65]??Decode(65,1262,1);
        }
        public static string GetSegment66()
        {
            return CachedStrings[66]??Decode(66,1263,9);
        }
        public static string GetSegment67()
        {
            return CachedStrings[67]??Decode(67,1272,26);
        }
        public static string GetSegment68()
        {
            return CachedStrings[68]??Decode(68,1298,21);
        }
        public static string GetSegment69()
        {
            return CachedStrings[69]??Decode(69,1319,33);
        }
        public static string GetSegment70()
        {
            return CachedStrings[70]??Decode(70,1352,30);
        }
        public static string GetSegment71()
        {
            return CachedStrings[71]??Decode(71,1382,5);
        }
        public static string GetSegment72()
        {
            return CachedStrings[72]??Decode(72,1387,6);
        }
        public static string GetSegment73()
        {
            return CachedStrings[73]??Decode(73,1393,6);
        }
        public static string GetSegment74()
        {
            return CachedStrings[74]??Decode(74,1399,6);
        }
        public static string GetSegment75()
        {
            return CachedStrings[75]??Decode(75,1405,33);
        }
        public static string GetSegment76()
        {
            return CachedStrings[76]??Decode(76,1438,24);
        }
        public static string GetSegment77()
        {
            return CachedStrings[77]??Decode(77,1462,27);
        }
        public static string GetSegment78()
        {
            return CachedStrings[78]??Decode(78,1489,13);
        }
        public static string GetSegment79()
        {
            return CachedStrings[79]??Decode(79,1502,4);
        }
        /// <summary>
        /// Forty-seven bytes from 1506 through 1552; 1506 + 47 = 1553 starts segment 81.
        /// </summary>
        public static string GetSegment80()
        {
            return CachedStrings[80]??Decode(80,1506,47);
        }
        public static string GetSegment81()
        {
            return CachedStrings[81]??Decode(81,1553,30);
        }
        /// <summary>
        /// The second-longest slice, 124 bytes, from 1583 through 1706; segment 83 begins at 1707.
        /// </summary>
        public static string GetSegment82()
        {
            return CachedStrings[82]??Decode(82,1583,124);
        }
        public static string GetSegment83()
        {
            return CachedStrings[83]??Decode(83,1707,30);
        }
        public static string GetSegment84()
        {
            return CachedStrings[84]??Decode(84,1737,8);
        }
        public static string GetSegment85()
        {
            return CachedStrings[85]??Decode(85,1745,7);
        }
        public static string GetSegment86()
        {
            return CachedStrings[86]??Decode(86,1752,21);
        }
        public static string GetSegment87()
        {
            return CachedStrings[87]??Decode(87,1773,12);
        }
        /// <summary>
        /// Eighty-seven bytes from 1785; 1785 + 87 = 1872, segment 89's offset.
        /// </summary>
        public static string GetSegment88()
        {
            return CachedStrings[88]??Decode(88,1785,87);
        }
        public static string GetSegment89()
        {
            return CachedStrings[89]??Decode(89,1872,20);
        }
        /// <summary>
        /// Seventy bytes, 1892 through 1961; segment 91 continues at 1962.
        /// </summary>
        public static string GetSegment90()
        {
            return CachedStrings[90]??Decode(90,1892,70);
        }
        public static string GetSegment91()
        {
            return CachedStrings[91]??Decode(91,1962,57);
        }
        public static string GetSegment92()
        {
            return CachedStrings[92]??Decode(92,2019,12);
        }
        /// <summary>
        /// Thirty-one bytes from 2031 through 2061. Position 2048 falls inside it and is unmasked
        /// with key 170, again because its low byte is zero.
        /// </summary>
        public static string GetSegment93()
        {
            return CachedStrings[93]??Decode(93,2031,31);
        }
        public static string GetSegment94()
        {
            return CachedStrings[94]??Decode(94,2062,15);
        }
        /// <summary>
        /// The first of six one-byte slices in a row, positions 2077 through 2082, for segments 95
        /// to 100. Each has its own slot, so calling one getter does not fill the others.
        /// </summary>
        public static string GetSegment95()
        {
            return CachedStrings[95]??Decode(95,2077,1);
        }
        public static string GetSegment96()
        {
            return CachedStrings[96]??Decode(96,2078,1);
        }
        public static string GetSegment97()
        {
            return CachedStrings[97]??Decode(97,2079,1);
        }
        public static string GetSegment98()
        {
            return CachedStrings[98]??Decode(98,2080,1);
        }
        public static string GetSegment99()
        {
            return CachedStrings[99]??Decode(99,2081,1);
        }
        /// <summary>
        /// The last of the six single-byte slices, at 2082. Segment 101 begins at 2083 and runs 36
        /// bytes to 2118.
        /// </summary>
        public static string GetSegment100()
        {
            return CachedStrings[100]??Decode(100,2082,1);
        }
        public static string GetSegment101()
        {
            return CachedStrings[101]??Decode(101,2083,36);
        }
        public static string GetSegment102()
        {
            return CachedStrings[102]??Decode(102,2119,24);
        }
        public static string GetSegment103()
        {
            return CachedStrings[103]??Decode(103,2143,10);
        }
        public static string GetSegment104()
        {
            return CachedStrings[104]??Decode(104,2153,9);
        }
        /// <summary>
        /// Fifty-one bytes from 2162 through 2212; 2162 + 51 = 2213.
        /// </summary>
        public static string GetSegment105()
        {
            return CachedStrings[105]??Decode(105,2162,51);
        }
        public static string GetSegment106()
        {
            return CachedStrings[106]??Decode(106,2213,28);
        }
        /// <summary>
        /// Two bytes at 2241 and 2242. Segments 108 and 109 are single bytes at 2243 and 2244.
        /// </summary>
        public static string GetSegment107()
        {
            return CachedStrings[107]??Decode(107,2241,2);
        }
        public static string GetSegment108()
        {
            return CachedStrings[108]??Decode(108,2243,1);
        }
        public static string GetSegment109()
        {
            return CachedStrings[109]??Decode(109,2244,1);
        }
        /// <summary>
        /// Thirty-seven bytes from 2245; segment 111 starts at 2282.
        /// </summary>
        public static string GetSegment110()
        {
            return CachedStrings[110]??Decode(110,2245,37);
        }
        public static string GetSegment111()
        {
            return CachedStrings[111]??Decode(111,2282,10);
        }
        public static string GetSegment112()
        {
            return CachedStrings[112]??Decode(112,2292,4);
        }
        public static string GetSegment113()
        {
            return CachedStrings[113]??Decode(113,2296,47);
        }
        public static string GetSegment114()
        {
            return CachedStrings[114]??Decode(114,2343,49);
        }
        public static string GetSegment115()
        {
            return CachedStrings[115]??Decode(115,2392,52);
        }
        /// <summary>
        /// Segments 116 and 117 are four bytes each, 2444 to 2447 and 2448 to 2451, followed by
        /// segment 118 at 2452.
        /// </summary>
        public static string GetSegment116()
        {
            return CachedStrings[116]??Decode(116,2444,4);
        }
        public static string GetSegment117()
        {
            return CachedStrings[117]??Decode(117,2448,4);
        }
        public static string GetSegment118()
        {
            return CachedStrings[118]??Decode(118,2452,14);
        }
        public static string GetSegment119()
        {
            return CachedStrings[119]??Decode(119,2466,9);
        }
        public static string GetSegment120()
        {
            return CachedStrings[120]??Decode(120,2475,7);
        }
        public static string GetSegment121()
        {
            return CachedStrings[121]??Decode(121,2482,8);
        }
        public static string GetSegment122()
        {
            return CachedStrings[122]??Decode(122,2490,6);
        }
        public static string GetSegment123()
        {
            return CachedStrings[123]??Decode(123,2496,9);
        }
        public static string GetSegment124()
        {
            return CachedStrings[124]??Decode(124,2505,7);
        }
        public static string GetSegment125()
        {
            return CachedStrings[125]??Decode(125,2512,8);
        }
        public static string GetSegment126()
        {
            return CachedStrings[126]??Decode(126,2520,6);
        }
        public static string GetSegment127()
        {
            return CachedStrings[127]??Decode(127,2526,31);
        }
        public static string GetSegment128()
        {
            return CachedStrings[128]??Decode(128,2557,15);
        }
        public static string GetSegment129()
        {
            return CachedStrings[129]??Decode(129,2572,35);
        }
        public static string GetSegment130()
        {
            return CachedStrings[130]??Decode(130,2607,7);
        }
        public static string GetSegment131()
        {
            return CachedStrings[131]??Decode(131,2614,8);
        }
        public static string GetSegment132()
        {
            return CachedStrings[132]??Decode(132,2622,7);
        }
        public static string GetSegment133()
        {
            return CachedStrings[133]??Decode(133,2629,30);
        }
        public static string GetSegment134()
        {
            return CachedStrings[134]??Decode(134,2659,7);
        }
        public static string GetSegment135()
        {
            return CachedStrings[135]??Decode(135,2666,30);
        }
        public static string GetSegment136()
        {
            return CachedStrings[136]??Decode(136,2696,27);
        }
        public static string GetSegment137()
        {
            return CachedStrings[137]??Decode(137,2723,27);
        }
        public static string GetSegment138()
        {
            return CachedStrings[138]??Decode(138,2750,42);
        }
        public static string GetSegment139()
        {
            return CachedStrings[139]??Decode(139,2792,35);
        }
        public static string GetSegment140()
        {
            return CachedStrings[140]??Decode(140,2827,20);
        }
        public static string GetSegment141()
        {
            return CachedStrings[141]??Decode(141,2847,40);
        }
        public static string GetSegment142()
        {
            return CachedStrings[142]??Decode(142,2887,25);
        }
        /// <summary>
        /// Seventy-seven bytes from 2912 through 2988; segment 144 starts at 2989.
        /// </summary>
        public static string GetSegment143()
        {
            return CachedStrings[143]??Decode(143,2912,77);
        }
        public static string GetSegment144()
        {
            return CachedStrings[144]??Decode(144,2989,14);
        }
        public static string GetSegment145()
        {
            return CachedStrings[145]??Decode(145,3003,35);
        }
        public static string GetSegment146()
        {
            return CachedStrings[146]??Decode(146,3038,12);
        }
        public static string GetSegment147()
        {
            return CachedStrings[147]??Decode(147,3050,44);
        }
        public static string GetSegment148()
        {
            return CachedStrings[148]??Decode(148,3094,12);
        }
        public static string GetSegment149()
        {
            return CachedStrings[149]??Decode(149,3106,60);
        }
        /// <summary>
        /// Sixty-eight bytes, 3166 through 3233; 3166 + 68 = 3234.
        /// </summary>
        public static string GetSegment150()
        {
            return CachedStrings[150]??Decode(150,3166,68);
        }
        public static string GetSegment151()
        {
            return CachedStrings[151]??Decode(151,3234,11);
        }
        public static string GetSegment152()
        {
            return CachedStrings[152]??Decode(152,3245,38);
        }
        public static string GetSegment153()
        {
            return CachedStrings[153]??Decode(153,3283,9);
        }
        public static string GetSegment154()
        {
            return CachedStrings[154]??Decode(154,3292,38);
        }
        public static string GetSegment155()
        {
            return CachedStrings[155]??Decode(155,3330,9);
        }
        public static string GetSegment156()
        {
            return CachedStrings[156]??Decode(156,3339,33);
        }
        public static string GetSegment157()
        {
            return CachedStrings[157]??Decode(157,3372,63);
        }
        public static string GetSegment158()
        {
            return CachedStrings[158]??Decode(158,3435,24);
        }
        /// <summary>
        /// Seventy-five bytes from 3459; 3459 + 75 = 3534, where segment 160 begins.
        /// </summary>
        public static string GetSegment159()
        {
            return CachedStrings[159]??Decode(159,3459,75);
        }
        public static string GetSegment160()
        {
            return CachedStrings[160]??Decode(160,3534,9);
        }
        public static string GetSegment161()
        {
            return CachedStrings[161]??Decode(161,3543,7);
        }
        /// <summary>
        /// Seventy-five bytes from 3550 through 3624, the same length as segment 159, but read from
        /// a different range.
        /// </summary>
        public static string GetSegment162()
        {
            return CachedStrings[162]??Decode(162,3550,75);
        }
        public static string GetSegment163()
        {
            return CachedStrings[163]??Decode(163,3625,12);
        }
        public static string GetSegment164()
        {
            return CachedStrings[164]??Decode(164,3637,63);
        }
        public static string GetSegment165()
        {
            return CachedStrings[165]??Decode(165,3700,24);
        }
        /// <summary>
        /// Eighty-two bytes, 3724 through 3805; segment 167 picks up at 3806.
        /// </summary>
        public static string GetSegment166()
        {
            return CachedStrings[166]??Decode(166,3724,82);
        }
        public static string GetSegment167()
        {
            return CachedStrings[167]??Decode(167,3806,21);
        }
        /// <summary>
        /// Eighty-three bytes from 3827 through 3909; 3827 + 83 = 3910.
        /// </summary>
        public static string GetSegment168()
        {
            return CachedStrings[168]??Decode(168,3827,83);
        }
        public static string GetSegment169()
        {
            return CachedStrings[169]??Decode(169,3910,9);
        }
        public static string GetSegment170()
        {
            return CachedStrings[170]??Decode(170,3919,59);
        }
        public static string GetSegment171()
        {
            return CachedStrings[171]??Decode(171,3978,25);
        }
        public static string GetSegment172()
        {
            return CachedStrings[172]??Decode(172,4003,60);
        }
        public static string GetSegment173()
        {
            return CachedStrings[173]??Decode(173,4063,30);
        }
        public static string GetSegment174()
        {
            return CachedStrings[174]??Decode(174,4093,68);
        }
        public static string GetSegment175()
        {
            return CachedStrings[175]??Decode(175,4161,20);
        }
        /// <summary>
        /// Sixty-four bytes from 4181 through 4244; segment 177 starts at 4245.
        /// </summary>
        public static string GetSegment176()
        {
            return CachedStrings[176]??Decode(176,4181,64);
        }
        public static string GetSegment177()
        {
            return CachedStrings[177]??Decode(177,4245,40);
        }
        public static string GetSegment178()
        {
            return CachedStrings[178]??Decode(178,4285,22);
        }
        public static string GetSegment179()
        {
            return CachedStrings[179]??Decode(179,4307,7);
        }
        /// <summary>
        /// Single bytes again: segment 180 at 4314 and segment 181 at 4315, after segment 179's
        /// seven bytes ended at 4313.
        /// </summary>
        public static string GetSegment180()
        {
            return CachedStrings[180]??Decode(180,4314,1);
        }
        public static string GetSegment181()
        {
            return CachedStrings[181]??Decode(181,4315,1);
        }
        /// <summary>
        /// Twenty-four bytes, 4316 through 4339; segment 183 is the lone byte at 4340.
        /// </summary>
        public static string GetSegment182()
        {
            return CachedStrings[182]??Decode(182,4316,24);
        }
        public static string GetSegment183()
        {
            return CachedStrings[183]??Decode(183,4340,1);
        }
        /// <summary>
        /// Five bytes from 4341 to 4345, then the single byte of segment 185 at 4346.
        /// </summary>
        public static string GetSegment184()
        {
            return CachedStrings[184]??Decode(184,4341,5);
        }
        public static string GetSegment185()
        {
            return CachedStrings[185]??Decode(185,4346,1);
        }
        /// <summary>
        /// Twelve bytes from 4347 through 4358; segment 187 follows with eight bytes ending at
        /// 4366.
        /// </summary>
        public static string GetSegment186()
        {
            return CachedStrings[186]??Decode(186,4347,12);
        }
        public static string GetSegment187()
        {
            return CachedStrings[187]??Decode(187,4359,8);
        }
        /// <summary>
        /// Segments 188, 189 and 190 are six bytes each: 4367, 4373 and 4379 are their offsets,
        /// each the previous offset plus 6.
        /// </summary>
        public static string GetSegment188()
        {
            return CachedStrings[188]??Decode(188,4367,6);
        }
        public static string GetSegment189()
        {
            return CachedStrings[189]??Decode(189,4373,6);
        }
        /// <summary>
        /// The last getter, with the highest slot index, 190, which is why CachedStrings has 191
        /// slots. Its six bytes run from 4379 through 4384, so EncodedBytes must hold at least 4385
        /// bytes for every getter to succeed.
        /// </summary>
        public static string GetSegment190()
        {
            return CachedStrings[190]??Decode(190,4379,6);
        }
        /// <summary>
        /// The runtime runs this once, before the first access to any member of the class. So the
        /// array is fully unmasked and the cache exists before any getter can reach Decode.
        /// </summary>
        static StringTable()
        {
            // The literal is stored masked. The loop below must run exactly once over it, because
            // applying the same XOR a second time would restore the masked form.
            EncodedBytes=new byte[] { 154, 154, 154, 154, 154, 154, 154, 154, 154, 154, 
225, 227, 229, 227, 225, 227, 253, 243, 242, 242, 243, 241, 236, 236, 
224, 224, 228, 231, 225, 239, 237, 239, 160, 161, 162, 163, 163, 165, 
166, 167, 168, 174, 170, 171, 172, 173, 169, 231, 246, 244, 250, 233, 
236, 246, 234, 252, 230, 246, 219, 244, 239, 244, 245, 251, 133, 133, 
129, 138, 143, 131, 148, 223, 221, 130, 148, 131, 203, 139, 141, 134, 
159, 149, 139, 156, 244, 137, 193, 158, 147, 129, 148, 204, 133, 156, 
129, 200, 167, 170, 171, 161, 167, 161, 169, 240, 166, 170, 179, 177, 
170, 166, 189, 248, 179, 168, 171, 172, 187, 187, 225, 184, 170, 163, 
185, 163, 179, 234, 179, 167, 75, 72, 77, 20, 72, 74, 77, 89, 87, 81, 
69, 82, 27, 11, 74, 74, 78, 94, 5, 52, 52, 75, 78, 84, 83, 95, 29, 80, 
67, 67, 91, 208, 131, 162, 236, 180, 151, 47, 44, 232, 166, 170, 229, 
136, 175, 227, 185, 156, 254, 163, 149, 241, 168, 172, 60, 44, 50, 246, 
180, 184, 254, 184, 129, 242, 254, 195, 140, 209, 195, 128, 208, 229, 
141, 223, 233, 163, 209, 71, 129, 237, 202, 157, 228, 230, 155, 239, 
242, 149, 221, 196, 152, 197, 219, 147, 205, 197, 175, 198, 233, 172, 
225, 201, 171, 246, 229, 164, 251, 236, 18, 21, 13, 4, 22, 4, 13, 10, 
27, 27, 8, 15, 27, 18, 28, 14, 18, 30, 7, 20, 232, 231, 237, 237, 250, 
253, 229, 236, 238, 252, 242, 224, 242, 226, 251, 233, 243, 246, 241, 
237, 86, 0, 37, 88, 61, 3, 86, 45, 12, 82, 45, 29, 111, 60, 58, 110, 53, 
0, 101, 47, 4, 107, 63, 6, 110, 40, 17, 98, 14, 51, 124, 35, 24, 112, 
32, 21, 118, 43, 16, 116, 25, 39, 114, 9, 80, 14, 113, 65, 11, 96, 70, 
5, 97, 94, 9, 67, 96, 3, 92, 101, 28, 87, 89, 22, 66, 118, 31, 125, 112, 
21, 93, 82, 19, 75, 123, 16, 71, 106, 45, 102, 72, 43, 116, 64, 39, 76, 
87, 41, 121, 94, 34, 88, 123, 50, 65, 73, 59, 87, 106, 253, 48, 83, 68, 
51, 86, 67, 244, 61, 158, 134, 204, 144, 158, 202, 188, 163, 199, 174, 
147, 196, 169, 136, 194, 136, 153, 222, 128, 129, 218, 130, 131, 218, 
166, 155, 211, 177, 180, 209, 168, 184, 239, 129, 169, 238, 165, 160, 
234, 151, 128, 229, 156, 171, 227, 187, 132, 227, 142, 165, 240, 158, 
180, 250, 150, 181, 250, 188, 133, 246, 130, 191, 251, 169, 230, 142, 
231, 198, 138, 212, 201, 133, 214, 206, 132, 216, 214, 130, 233, 196, 
159, 212, 254, 159, 193, 255, 154, 201, 201, 144, 240, 243, 159, 213, 
242, 144, 197, 221, 160, 230, 219, 168, 216, 229, 167, 231, 234, 168, 
228, 214, 163, 252, 219, 180, 228, 213, 185, 247, 209, 184, 194, 221, 
180, 237, 204, 191, 211, 255, 79, 33, 0, 76, 40, 34, 68, 2, 55, 76, 28, 
58, 66, 30, 59, 64, 53, 20, 92, 2, 27, 88, 39, 9, 84, 61, 21, 89, 2, 26, 
80, 12, 58, 110, 5, 40, 107, 32, 10, 110, 2, 1, 228, 243, 255, 170, 246, 
240, 244, 182, 247, 247, 242, 230, 208, 212, 209, 214, 222, 194, 211, 
200, 209, 205, 186, 162, 186, 172, 170, 9, 98, 101, 4, 126, 99, 4, 81, 
85, 1, 109, 74, 29, 100, 102, 17, 67, 102, 24, 125, 89, 22, 101, 72, 31, 
85, 121, 47, 114, 123, 45, 117, 92, 40, 117, 76, 39, 127, 92, 32, 77, 
96, 33, 97, 108, 55, 101, 82, 56, 103, 112, 58, 103, 105, 52, 111, 97, 
61, 82, 167, 205, 190, 153, 200, 144, 172, 203, 150, 152, 197, 177, 
168, 194, 169, 150, 223, 180, 151, 220, 130, 191, 218, 171, 130, 215, 
139, 162, 213, 183, 182, 121, 67, 72, 77, 71, 93, 74, 83, 95, 71, 85, 
79, 74, 67, 67, 226, 139, 146, 253, 133, 154, 251, 168, 174, 245, 176, 
184, 245, 144, 138, 240, 128, 189, 133, 215, 242, 140, 225, 197, 138, 
249, 220, 139, 193, 237, 131, 222, 215, 129, 193, 232, 156, 193, 240, 
155, 195, 224, 148, 249, 212, 149, 205, 192, 151, 245, 200, 7, 1, 10, 
11, 1, 31, 8, 29, 13, 15, 15, 3, 162, 244, 223, 188, 199, 242, 191, 225, 
223, 186, 233, 233, 188, 236, 203, 190, 248, 227, 176, 54, 3, 136, 232, 
250, 238, 255, 141, 68, 2, 5, 71, 40, 2, 65, 47, 19, 93, 49, 50, 90, 7, 
7, 90, 39, 63, 89, 44, 20, 80, 46, 49, 105, 11, 4, 111, 0, 7, 106, 16, 1, 
96, 0, 12, 99, 10, 37, 98, 19, 28, 113, 30, 18, 119, 34, 14, 119, 22, 53, 
116, 27, 54, 113, 58, 108, 8, 104, 107, 162, 166, 175, 168, 172, 176, 
165, 190, 175, 169, 178, 164, 182, 178, 188, 31, 112, 119, 26, 96, 113, 
21, 103, 81, 16, 98, 124, 26, 118, 67, 45, 71, 81, 42, 87, 109, 38, 123, 
77, 39, 94, 73, 43, 121, 83, 52, 100, 67, 59, 80, 118, 59, 70, 109, 56, 
112, 90, 50, 109, 102, 206, 144, 187, 205, 150, 161, 200, 146, 191, 
197, 170, 133, 194, 156, 147, 198, 186, 185, 221, 142, 140, 217, 178, 
181, 212, 174, 179, 212, 129, 133, 210, 187, 130, 237, 149, 138, 225, 
179, 132, 234, 164, 184, 231, 187, 185, 226, 170, 184, 243, 130, 136, 
253, 166, 178, 243, 161, 155, 246, 167, 163, 243, 159, 164, 243, 246, 
244, 72, 171, 217, 79, 136, 214, 231, 134, 229, 224, 142, 201, 220, 
128, 195, 200, 156, 194, 237, 154, 203, 207, 154, 209, 219, 148, 247, 
235, 147, 225, 226, 107, 138, 254, 110, 171, 247, 200, 167, 198, 193, 
169, 232, 255, 161, 252, 233, 191, 227, 202, 184, 209, 212, 187, 207, 
208, 182, 198, 246, 177, 193, 221, 76, 55, 2, 79, 17, 47, 74, 25, 25, 
75, 31, 57, 64, 21, 5, 67, 5, 59, 94, 13, 5, 80, 0, 39, 84, 57, 58, 84, 
59, 22, 81, 26, 12, 108, 58, 17, 107, 7, 60, 105, 58, 9, 105, 28, 36, 
96, 6, 60, 121, 27, 20, 122, 30, 18, 127, 29, 16, 117, 12, 59, 112, 40, 
20, 115, 94, 80, 14, 126, 88, 9, 122, 93, 7, 95, 96, 5, 93, 116, 0, 89, 
96, 19, 90, 82, 24, 116, 90, 25, 74, 120, 31, 77, 122, 18, 77, 70, 46, 
112, 91, 45, 118, 65, 40, 114, 95, 37, 74, 101, 34, 124, 115, 34, 95, 
124, 61, 97, 102, 57, 72, 99, 58, 114, 92, 50, 86, 85, 181, 161, 75, 88, 
5, 68, 90, 2, 78, 95, 75, 71, 71, 68, 68, 82, 93, 74, 79, 79, 21, 85, 81, 
92, 93, 81, 112, 124, 113, 99, 114, 26, 5, 118, 90, 94, 37, 56, 74, 70, 
95, 70, 47, 50, 77, 64, 69, 42, 53, 105, 117, 120, 121, 117, 51, 109, 
121, 113, 115, 106, 125, 101, 34, 122, 96, 32, 141, 198, 214, 140, 254, 
226, 137, 211, 226, 139, 223, 245, 137, 219, 254, 141, 253, 209, 157, 
206, 207, 152, 209, 195, 149, 233, 244, 153, 241, 221, 145, 194, 251, 
162, 226, 197, 171, 241, 219, 165, 253, 196, 51, 40, 33, 122, 6, 38, 
54, 52, 45, 61, 115, 44, 41, 63, 181, 252, 241, 183, 194, 238, 116, 38, 
193, 222, 136, 76, 62, 33, 69, 7, 46, 68, 13, 31, 67, 3, 21, 77, 14, 30, 
94, 45, 7, 89, 29, 30, 86, 14, 61, 85, 14, 58, 92, 54, 55, 108, 28, 22, 
104, 26, 4, 106, 45, 34, 102, 21, 63, 98, 12, 53, 124, 7, 7, 127, 9, 41, 
117, 10, 38, 118, 0, 31, 127, 61, 24, 114, 71, 85, 13, 77, 95, 7, 88, 
72, 5, 88, 77, 7, 122, 120, 1, 90, 127, 18, 89, 66, 25, 107, 77, 27, 110, 
126, 21, 123, 87, 16, 95, 90, 35, 76, 69, 46, 99, 113, 131, 153, 138, 
134, 146, 142, 146, 143, 129, 151, 232, 148, 140, 145, 155, 141, 239, 
146, 134, 155, 149, 131, 226, 49, 64, 108, 204, 163, 184, 204, 166, 
132, 203, 183, 166, 197, 188, 155, 195, 190, 140, 192, 170, 181, 209, 
147, 178, 216, 145, 131, 215, 151, 129, 217, 130, 146, 208, 141, 135, 
227, 139, 180, 231, 146, 172, 235, 150, 186, 230, 151, 129, 227, 191, 
179, 252, 150, 186, 255, 130, 165, 250, 144, 176, 247, 168, 145, 240, 
157, 158, 240, 239, 199, 129, 251, 203, 134, 198, 225, 133, 206, 222, 
132, 194, 214, 140, 209, 223, 158, 253, 213, 151, 237, 217, 155, 254, 
244, 151, 203, 207, 87, 84, 3, 57, 107, 4, 44, 41, 46, 47, 52, 18, 54, 34, 
45, 47, 36, 15, 32, 35, 40, 120, 189, 230, 229, 187, 244, 232, 188, 236, 
217, 178, 239, 217, 178, 63, 50, 77, 39, 40, 74, 35, 31, 71, 38, 12, 72, 
52, 2, 75, 25, 51, 82, 37, 39, 89, 22, 6, 88, 63, 0, 87, 28, 63, 83, 14, 
59, 111, 14, 36, 108, 50, 15, 107, 32, 60, 102, 15, 16, 96, 26, 7, 200, 
220, 240, 239, 220, 233, 198, 212, 214, 253, 201, 217, 235, 252, 167, 
215, 212, 187, 178, 161, 162, 129, 181, 165, 151, 136, 211, 164, 160, 
183, 132, 160, 180, 157, 186, 189, 139, 135, 207, 142, 135, 149, 153, 
163, 191, 181, 147, 163, 150, 166, 224, 191, 154, 250, 131, 152, 168, 
135, 155, 140, 163, 164, 158, 167, 147, 149, 233, 130, 173, 168, 134, 
189, 184, 133, 171, 132, 171, 180, 184, 152, 190, 1, 113, 74, 76, 22, 
95, 27, 69, 68, 121, 89, 109, 9, 19, 98, 23, 106, 90, 104, 95, 91, 125, 
81, 5, 119, 1, 118, 3, 113, 6, 88, 122, 91, 121, 127, 80, 57, 93, 92, 
111, 67, 62, 61, 228, 129, 189, 225, 139, 152, 255, 160, 148, 251, 
161, 139, 248, 148, 150, 247, 172, 184, 242, 168, 149, 143, 228, 249, 
140, 193, 233, 133, 255, 199, 86, 4, 87, 82, 94, 84, 7, 75, 158, 254, 
252, 153, 194, 210, 93, 82, 92, 80, 148, 202, 247, 145, 250, 219, 162, 
218, 236, 110, 122, 40, 123, 118, 122, 112, 35, 119, 51, 54, 44, 59, 
55, 117, 61, 44, 38, 46, 40, 60, 187, 255, 196, 177, 195, 252, 176, 39, 
10, 71, 21, 52, 70, 6, 33, 69, 14, 30, 72, 38, 61, 76, 26, 61, 95, 0, 45, 
91, 17, 30, 91, 58, 4, 87, 26, 25, 95, 26, 17, 111, 53, 31, 108, 9, 53, 
111, 13, 14, 102, 15, 43, 96, 59, 16, 98, 33, 24, 123, 25, 19, 112, 32, 
21, 116, 62, 51, 116, 42, 24, 113, 24, 75, 15, 80, 100, 11, 96, 123, 8, 
95, 82, 5, 114, 107, 8, 88, 108, 156, 158, 153, 141, 139, 141, 153, 
192, 150, 129, 137, 220, 132, 130, 154, 216, 165, 165, 164, 176, 38, 
96, 89, 42, 86, 107, 37, 76, 103, 40, 120, 95, 63, 83, 120, 63, 80, 86, 
252, 185, 160, 170, 253, 163, 163, 185, 249, 186, 68, 71, 81, 9, 200, 
172, 159, 196, 162, 160, 197, 166, 156, 193, 152, 177, 221, 128, 187, 
223, 150, 158, 217, 129, 189, 19, 210, 183, 164, 23, 221, 159, 134, 
236, 165, 183, 235, 171, 189, 229, 182, 166, 229, 139, 153, 239, 135, 
184, 254, 166, 149, 252, 130, 183, 251, 176, 172, 246, 128, 156, 254, 
170, 169, 253, 231, 220, 129, 238, 226, 128, 208, 225, 132, 247, 217, 
133, 222, 231, 128, 221, 208, 158, 213, 238, 150, 245, 254, 152, 194, 
194, 153, 219, 250, 147, 204, 248, 162, 244, 207, 39, 33, 59, 97, 47, 
35, 48, 37, 119, 114, 102, 101, 160, 199, 212, 191, 244, 224, 186, 204, 
208, 125, 180, 249, 235, 190, 234, 233, 189, 39, 28, 76, 17, 35, 73, 38, 
54, 71, 31, 34, 68, 30, 31, 65, 42, 16, 83, 7, 45, 91, 36, 34, 157, 212, 
210, 220, 194, 211, 252, 199, 216, 232, 234, 230, 108, 4, 16, 100, 14, 
63, 103, 61, 12, 111, 38, 62, 96, 32, 20, 124, 33, 19, 122, 33, 44, 119, 
0, 29, 118, 59, 41, 113, 5, 103, 14, 110, 108, 11, 65, 85, 8, 114, 111, 5, 
103, 99, 2, 74, 92, 31, 68, 125, 16, 95, 68, 25, 109, 126, 22, 93, 102, 
30, 125, 118, 190, 192, 184, 163, 188, 243, 170, 186, 164, 174, 136, 
179, 170, 179, 250, 161, 179, 179, 183, 61, 116, 73, 57, 114, 104, 59, 
84, 92, 54, 76, 83, 50, 88, 136, 195, 137, 165, 198, 141, 135, 203, 154, 
166, 199, 177, 160, 200, 152, 173, 211, 163, 138, 221, 130, 149, 213, 
189, 146, 219, 151, 181, 222, 187, 183, 209, 178, 185, 231, 181, 135, 
233, 191, 165, 231, 134, 165, 230, 156, 131, 36, 89, 116, 59, 252, 161, 
147, 251, 166, 186, 245, 135, 143, 247, 128, 167, 252, 180, 230, 75, 
72, 68, 78, 90, 92, 93, 66, 135, 216, 203, 131, 234, 197, 128, 213, 253, 
157, 252, 214, 150, 255, 213, 151, 227, 248, 151, 197, 226, 144, 205, 
222, 175, 240, 196, 167, 200, 193, 168, 230, 206, 165, 207, 253, 174, 
195, 200, 191, 203, 214, 121, 126, 187, 228, 247, 183, 227, 223, 180, 
208, 206, 123, 178, 3, 17, 78, 9, 18, 128, 73, 35, 25, 75, 31, 63, 67, 
10, 51, 66, 22, 29, 95, 35, 58, 87, 2, 46, 87, 54, 21, 89, 53, 10, 81, 8, 
24, 111, 48, 9, 107, 3, 26, 107, 22, 58, 100, 57, 6, 99, 57, 8, 127, 11, 
22, 127, 62, 62, 117, 55, 30, 119, 45, 28, 126, 20, 41, 125, 69, 109, 
15, 73, 90, 0, 80, 101, 208, 211, 208, 193, 0, 75, 69, 0, 74, 102, 16, 
86, 107, 16, 64, 116, 23, 99, 91, 209, 191, 216, 184, 218, 133, 235, 47, 
83, 74, 42, 113, 111, 42, 124, 81, 41, 120, 84, 33, 64, 127, 63, 100, 
67, 54, 125, 119, 59, 74, 115, 53, 97, 82, 50, 79, 75, 207, 187, 160, 
207, 157, 186, 201, 128, 181, 196, 140, 135, 111, 107, 20, 106, 11, 
10, 8, 9, 119, 16, 112, 223, 180, 161, 1, 29, 22, 120, 214, 179, 152, 
59, 74, 70, 79, 93, 72, 32, 67, 65, 67, 66, 86, 82, 41, 93, 67, 65, 92, 
80, 77, 84, 49, 44, 32, 32, 93, 80, 85, 58, 85, 84, 8, 4, 9, 27, 10, 66, 
13, 15, 1, 0, 16, 20, 75, 31, 29, 31, 30, 18, 11, 18, 83, 78, 78, 78, 31, 
18, 19, 92, 23, 22, 145, 209, 237, 174, 248, 198, 171, 201, 213, 98, 
165, 234, 250, 167, 230, 251, 160, 253, 215, 190, 229, 232, 187, 204, 
209, 187, 222, 212, 183, 235, 239, 177, 200, 239, 79, 50, 0, 78, 14, 
46, 75, 5, 17, 70, 14, 59, 64, 59, 30, 64, 35, 19, 95, 25, 63, 90, 1, 31, 
87, 21, 50, 145, 238, 239, 236, 237, 167, 211, 208, 209, 214, 162, 212, 
213, 218, 219, 173, 217, 222, 223, 220, 200, 219, 216, 181, 215, 219, 
200, 216, 212, 193, 216, 189, 223, 211, 192, 215, 197, 191, 198, 166, 
172, 185, 9, 97, 79, 194, 210, 192, 5, 94, 77, 13, 126, 76, 31, 67, 79, 
26, 68, 113, 26, 92, 100, 21, 97, 122, 19, 76, 117, 47, 68, 120, 253, 
238, 42, 67, 91, 226, 241, 38, 76, 100, 231, 246, 229, 62, 99, 114, 48, 
69, 105, 56, 102, 100, 55, 107, 92, 49, 121, 67, 48, 186, 167, 204, 
145, 174, 202, 163, 157, 196, 174, 130, 1, 21, 7, 192, 157, 144, 210, 
163, 143, 218, 132, 138, 216, 186, 151, 212, 137, 140, 209, 185, 151, 
236, 151, 178, 224, 143, 176, 233, 136, 143, 231, 184, 129, 227, 162, 
147, 227, 148, 147, 254, 132, 157, 247, 191, 152, 246, 171, 180, 244, 
153, 167, 243, 169, 208, 130, 243, 223, 138, 212, 218, 138, 248, 231, 
134, 237, 225, 128, 222, 220, 158, 195, 245, 145, 220, 212, 148, 210, 
221, 150, 248, 213, 146, 207, 206, 144, 218, 199, 172, 241, 206, 170, 
195, 253, 164, 223, 201, 167, 211, 207, 173, 222, 236, 191, 227, 239, 
186, 231, 209, 181, 228, 224, 112, 99, 118, 179, 236, 255, 138, 73, 46, 
59, 142, 73, 39, 63, 69, 24, 61, 71, 22, 31, 64, 28, 63, 93, 54, 49, 88, 
34, 63, 157, 143, 147, 230, 208, 218, 222, 208, 83, 22, 33, 109, 1, 62, 
105, 16, 18, 162, 190, 160, 215, 231, 235, 237, 225, 186, 127, 32, 13, 
123, 22, 53, 121, 47, 10, 176, 160, 166, 183, 113, 49, 67, 14, 95, 79, 
11, 96, 95, 5, 93, 100, 4, 91, 96, 2, 108, 85, 28, 103, 103, 31, 105, 90, 
220, 192, 210, 182, 136, 129, 159, 133, 145, 145, 143, 179, 184, 160, 
188, 170, 168, 237, 36, 84, 118, 34, 70, 87, 33, 64, 91, 51, 118, 97, 
59, 102, 111, 57, 105, 64, 51, 81, 71, 56, 104, 93, 195, 184, 169, 204, 
144, 164, 195, 145, 185, 197, 141, 133, 192, 177, 137, 205, 146, 187, 
222, 184, 172, 216, 160, 162, 221, 143, 188, 213, 141, 178, 220, 155, 
186, 238, 181, 156, 232, 139, 131, 232, 153, 189, 239, 189, 143, 225, 
180, 189, 242, 164, 132, 255, 134, 176, 60, 105, 96, 102, 117, 84, 110, 
103, 125, 103, 15, 15, 72, 143, 249, 217, 143, 237, 242, 135, 216, 236, 
131, 226, 229, 141, 212, 195, 158, 239, 206, 154, 192, 253, 150, 200, 
227, 146, 246, 230, 145, 250, 224, 173, 195, 239, 171, 243, 204, 169, 
249, 208, 167, 231, 253, 160, 254, 250, 178, 237, 221, 177, 225, 216, 
185, 243, 239, 186, 201, 193, 118, 106, 116, 18, 216, 202, 203, 204, 
65, 19, 36, 73, 25, 46, 69, 46, 9, 66, 24, 37, 94, 0, 43, 86, 2, 54, 89, 
19, 15, 90, 41, 33, 150, 128, 148, 80, 46, 34, 207, 251, 239, 236, 233, 
173, 103, 6, 1, 105, 40, 63, 98, 19, 42, 126, 36, 25, 122, 36, 15, 114, 
46, 27, 117, 63, 52, 113, 28, 34, 14, 80, 112, 1, 81, 104, 5, 127, 83, 
12, 92, 109, 3, 104, 78, 3, 98, 84, 30, 75, 95, 23, 125, 105, 21, 78, 97, 
30, 74, 126, 17, 91, 119, 34, 81, 89, 238, 255, 236, 40, 102, 106, 38, 
86, 112, 32, 98, 126, 61, 97, 103, 249, 227, 255, 155, 175, 179, 176, 
181, 62, 106, 95, 48, 109, 167, 206, 134, 148, 199, 182, 188, 194, 158, 
175, 200, 161, 170, 195, 156, 168, 220, 163, 151, 223, 142, 135, 216, 
133, 191, 219, 143, 182, 208, 171, 171, 218, 182, 130, 79, 123, 111, 
108, 105, 73, 99, 122, 115, 60, 54, 226, 170, 184, 243, 130, 136, 57, 
46, 63, 249, 185, 187, 245, 135, 167, 243, 159, 142, 240, 213, 232, 
128, 222, 221, 135, 211, 234, 134, 216, 237, 65, 91, 71, 50, 4, 22, 18, 
28, 156, 246, 229, 148, 252, 230, 148, 205, 224, 158, 213, 223, 147, 
216, 239, 161, 221, 206, 111, 113, 109, 16, 38, 54, 46, 45, 34, 32, 
101, 190, 227, 204, 189, 230, 210, 185, 216, 211, 187, 254, 233, 179, 
235, 212, 177, 17, 56, 76, 18, 43, 74, 21, 30, 70, 24, 51, 71, 20, 6, 66, 
57, 51, 93, 54, 49, 88, 34, 63, 91, 36, 52, 84, 10, 0, 151, 137, 149, 
196, 228, 252, 200, 237, 251, 229, 251, 227, 247, 229, 229, 99, 28, 
26, 99, 17, 51, 119, 37, 4, 121, 46, 60, 116, 15, 25, 119, 10, 26, 113, 
31, 75, 14, 113, 65, 8, 120, 90, 4, 117, 87, 9, 117, 124, 0, 102, 92, 28, 
108, 78, 29, 70, 114, 25, 117, 86, 22, 107, 111, 16, 124, 92, 26, 118, 
67, 187, 172, 171, 161, 241, 253, 45, 127, 73, 39, 116, 102, 34, 89, 
83, 50, 76, 67, 57, 93, 101, 57, 106, 94, 56, 82, 107, 48, 74, 91, 205, 
167, 180, 204, 181, 177, 202, 166, 138, 204, 156, 187, 195, 144, 138, 
192, 178, 139, 221, 151, 135, 218, 139, 147, 218, 141, 137, 214, 163, 
187, 219, 137, 130, 38, 61, 41, 235, 135, 138, 228, 144, 156, 239, 189, 
143, 227, 188, 136, 253, 181, 143, 252, 133, 129, 250, 150, 186, 252, 
172, 157, 243, 145, 153, 243, 253, 194, 72, 88, 78, 136, 203, 255, 
135, 211, 209, 134, 200, 240, 129, 203, 195, 158, 207, 215, 94, 66, 
92, 93, 151, 251, 246, 152, 228, 232, 146, 233, 195, 173, 221, 193, 
169, 193, 252, 168, 222, 235, 175, 253, 220, 161, 216, 233, 188, 199, 
226, 191, 201, 233, 181, 202, 230, 187, 192, 236, 179, 199, 218, 177, 
16, 37, 78, 53, 35, 74, 38, 12, 71, 58, 8, 72, 50, 61, 67, 39, 3, 93, 47, 
15, 81, 3, 48, 90, 38, 27, 88, 15, 53, 81, 45, 47, 109, 17, 12, 96, 26, 
21, 107, 15, 59, 102, 15, 23, 110, 57, 7, 99, 3, 1, 112, 25, 27, 121, 0, 
20, 116, 6, 24, 118, 24, 39, 113, 9, 66, 4, 84, 115, 8, 115, 64, 11, 126, 
89, 6, 118, 80, 14, 115, 81, 28, 98, 98, 29, 68, 113, 21, 105, 104, 20, 
114, 72, 16, 96, 66, 26, 118, 71, 44, 114, 67, 40, 88, 101, 36, 95, 108, 
39, 90, 125, 34, 82, 108, 50, 79, 109, 58, 103, 81, 57, 110, 73, 54, 91, 
92, 49, 67, 99, 195, 188, 156, 204, 144, 175, 201, 182, 188, 197, 171, 
168, 195, 188, 186, 195, 177, 147, 215, 133, 164, 217, 182, 183, 212, 
164, 134, 216, 164, 168, 210, 190, 162, 238, 147, 151, 235, 135, 188, 
229, 189, 132, 230, 157, 153, 226, 141, 136, 58, 249, 158, 139, 62, 
251, 167, 144, 245, 151, 166, 244, 158, 179, 52, 80, 18, 27, 1, 27, 11, 
11, 131, 209, 234, 135, 216, 236, 130, 219, 254, 128, 222, 246, 158, 
205, 197, 153, 242, 245, 148, 238, 243, 158, 202, 254, 157, 225, 208, 
172, 202, 240, 168, 195, 237, 169, 255, 204, 164, 251, 192, 162, 223, 
219, 188, 208, 240, 188, 197, 193, 186, 214, 250, 182, 255, 232, 177, 
210, 243, 186, 22, 49, 78, 27, 15, 73, 48, 36, 75, 55, 58, 70, 36, 30, 
66, 50, 12, 94, 40, 53, 90, 7, 60, 91, 37, 5, 85, 57, 13, 151, 137, 149, 
220, 234, 228, 224, 234, 96, 48, 5, 106, 44, 52, 103, 30, 9, 98, 14, 60, 
124, 2, 29, 121, 62, 50, 120, 60, 13, 118, 9, 57, 114, 15, 11, 12, 96, 
64, 6, 82, 102, 9, 66, 91, 4, 101, 70, 1, 92, 96, 3, 70, 111, 31, 66, 125, 
24, 104, 98, 20, 102, 120, 20, 118, 75, 17, 110, 81, 45, 104, 117, 43, 
74, 100, 40, 109, 122, 47, 125, 78, 164, 171, 171, 188, 178, 191, 172, 
172, 186, 184, 253, 157, 129, 240, 57, 121, 66, 51, 65, 130, 206, 148, 
147, 203, 167, 154, 194, 158, 170, 102, 103, 27, 97, 4, 10, 26, 125, 
108, 4, 106, 31, 19, 29, 102, 117, 13, 101, 22, 24, 20, 97, 94, 54, 92, 
239, 178, 155, 235, 182, 129, 230, 188, 187, 227, 143, 178, 234, 166, 
129, 240, 182, 139, 248, 136, 181, 247, 158, 177, 245, 174, 156, 243, 
129, 194, 141, 224, 222, 139, 234, 223, 137, 218, 238, 134, 239, 239, 
136, 216, 237, 14, 18, 31, 17, 10, 26, 18, 80, 29, 29, 28, 8, 153, 203, 
253, 147, 250, 243, 172, 241, 195, 170, 215, 237, 165, 215, 232, 167, 
206, 240, 172, 235, 228, 188, 229, 247, 182, 223, 208, 187, 198, 237, 
181, 255, 235, 177, 232, 193, 77, 16, 43, 79, 32, 10, 75, 23, 29, 76, 
28, 59, 78, 8, 49, 66, 46, 19, 93, 52, 31, 159, 245, 206, 246, 193, 201, 
227, 195, 217, 251, 219, 230, 242, 168, 109, 54, 53, 107, 17, 29, 103, 
56, 21, 97, 19, 27, 99, 15, 19, 125, 25, 34, 122, 18, 22, 116, 27, 0, 
119, 42, 3, 115, 46, 105, 141, 137, 133, 157, 138, 204, 5, 64, 72, 5, 
111, 109, 1, 108, 117, 218, 143, 138, 140, 155, 25, 64, 105, 21, 72, 
115, 23, 120, 82, 19, 79, 117, 36, 116, 83, 160, 186, 160, 161, 226, 
236, 224, 39, 81, 103, 33, 79, 69, 51, 91, 100, 58, 98, 81, 58, 72, 87, 
56, 108, 107, 63, 89, 98, 206, 147, 165, 204, 144, 184, 196, 143, 137, 
198, 157, 178, 192, 175, 180, 195, 134, 175, 223, 130, 189, 216, 128, 
135, 215, 151, 129, 17, 80, 82, 85, 65, 127, 121, 109, 122, 46, 233, 
155, 187, 230, 187, 141, 233, 133, 186, 225, 130, 183, 252, 177, 163, 
246, 160, 135, 251, 174, 135, 247, 170, 149, 85, 120, 122, 8, 75, 34, 
58, 33, 33, 76, 136, 220, 227, 136, 222, 242, 131, 220, 229, 146, 252, 
204, 89, 155, 210, 235, 154, 222, 213, 8, 5, 147, 228, 249, 144, 240, 
223, 104, 3, 29, 0, 2, 109, 167, 253, 192, 169, 249, 211, 160, 253, 218, 
179, 223, 237, 112, 62, 40, 63, 127, 35, 106, 48, 34, 53, 121, 49, 195, 
216, 216, 197, 207, 214, 150, 157, 146, 147, 144, 145, 150, 151, 148, 
245, 251, 232, 235, 153, 158, 159, 156, 95, 50, 39, 144, 247, 247, 
254, 248, 149, 170 };
            // Visits every position from 0 to Length - 1, so each byte is unmasked with a key
            // derived from its own position, whichever segment it belongs to.
            for(int index=0;index<EncodedBytes.Length;index++){
                // The byte is promoted to int, XORed with its position and 170, and then cast
                // back, which keeps only the low eight bits; so the key depends only on the
                // position modulo 256. Position 0 uses 170, position 5 uses 5 ^ 170 = 175,
                // position 32 uses 138, and position 300 uses 44 ^ 170 = 134, the same key as
                // position 44.
                EncodedBytes[index]=(byte)(EncodedBytes[index]^index^170);
            }
            // Allocated with every slot null, so each getter's first call decodes. Its 191 slots
            // match getters 0 through 190 one to one.
            CachedStrings=new string[191];
        }
    }
}
