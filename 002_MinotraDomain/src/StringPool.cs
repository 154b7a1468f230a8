/*
 * Serves a fixed table of 356 strings, each decoded on first request from a slice of one shared
 * UTF-8 byte array and then kept for later calls. Each GetN accessor reads slot N of the cache
 * array and, only when that slot is null, calls Decode with the same index plus its own byte
 * offset and byte length. Decode turns the slice into a string, stores it in that slot and returns
 * it. The slices lie end to end, so one accessor's offset plus length gives the next accessor's
 * offset, and the last slice ends at byte 4823. Both arrays are static and must be assigned before
 * the first accessor runs: cache with at least 356 slots and data with at least 4823 bytes.
 */
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;

namespace Minotra.Domain
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringPool
    {
        /// <summary>
        /// Holds the encoded bytes of all 356 entries back to back, with each accessor naming its
        /// slice by a start offset and a byte count. For example, entry 0 is bytes 0 to 3 and entry
        /// 355 is bytes 4808 to 4822. Nothing here assigns it, so it must be set first; otherwise
        /// Decode fails with a null reference, or with an out-of-range argument if the array is
        /// shorter than 4823 bytes.
        /// </summary>
        internal static byte[] data;

        /// <summary>
        /// Per-entry memo indexed by accessor number: a null slot means not yet decoded, and a
        /// non-null slot is returned as is. The accessors index it without any length check, so an
        /// array with fewer than 356 slots throws IndexOutOfRangeException on the higher numbers.
        /// Replacing or clearing this array makes later calls decode again from data.
        /// </summary>
        internal static string[] cache;

        /// <summary>
        /// Decodes one slice and records it in the memo; it is the only place that writes to cache.
        /// The index and slice bounds arrive as a matched triple from one accessor, and nothing
        /// checks that they agree, so a mismatched index would file the string under the wrong
        /// slot. Length counts bytes, not characters: a slice holding multi-byte UTF-8 sequences
        /// yields a string shorter than its length argument.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            // GetString with the standard UTF8 encoding replaces malformed byte sequences with
            // U+FFFD instead of throwing. It does throw ArgumentOutOfRangeException when offset
            // plus length runs past the end of data. For example, if data held only 4820 bytes,
            // Get355 asking for bytes 4808 to 4822 would throw. Because the throw happens before
            // the store below, the slot stays null and the next call tries again.
            string text = Encoding.UTF8.GetString(data, offset, length);
            // Storing before returning is what lets later calls skip decoding. There is no lock:
            // if two threads find the same slot null at once, each decodes its own equal string
            // and the later write wins. Callers then get equal values, but not necessarily the
            // same instance.
            cache[index] = text;
            // Returns the same instance just stored. Strings are immutable, so giving one cached
            // instance to every later caller cannot let one caller change another's value.
            return text;
        }

        /// <summary>
        /// Every accessor has this shape: the null-coalescing operator returns slot 0 when it is
        /// filled and otherwise calls Decode, which fills it. Here the slice is offset 0, length 4,
        /// so bytes 0 to 3, and its end, 4, is where Get1 begins.
        /// </summary>
        public static string Get0() => cache[0] ?? StringPool.Decode(0, 0, 4);

        /// <summary>
        /// Offsets chain from the entry before: Get0 ends at 0 + 4 = 4, so this slice covers bytes
        /// 4 to 6, and 4 + 3 = 7 is the start used by Get2.
        /// </summary>
        public static string Get1() => cache[1] ?? StringPool.Decode(1, 4, 3);

        public static string Get2() => cache[2] ?? StringPool.Decode(2, 7, 4);

        /// <summary>
        /// The cache slot and Decode's first argument are both 3 and must stay equal. If they
        /// differed, slot 3 would never be filled, so this accessor would decode on every call and
        /// overwrite some other entry's slot. The slice is 18 bytes from 11, ending at 29, where
        /// Get4 starts.
        /// </summary>
        public static string Get3() => cache[3] ?? StringPool.Decode(3, 11, 18);

        public static string Get4() => cache[4] ?? StringPool.Decode(4, 29, 3);

        public static string Get5() => cache[5] ?? StringPool.Decode(5, 32, 9);

        public static string Get6() => cache[6] ?? StringPool.Decode(6, 41, 11);

        /// <summary>
        /// Fourteen bytes from 52 end at 66, the offset Get8 uses; Get8 is also 14 bytes long, so
        /// the two slices sit side by side without overlap.
        /// </summary>
        public static string Get7() => cache[7] ?? StringPool.Decode(7, 52, 14);

        public static string Get8() => cache[8] ?? StringPool.Decode(8, 66, 14);

        public static string Get9() => cache[9] ?? StringPool.Decode(9, 80, 15);

        /// <summary>
        /// Seventeen bytes from 95; 95 + 17 = 112 is the offset Get11 uses.
        /// </summary>
        public static string Get10() => cache[10] ?? StringPool.Decode(10, 95, 17);

        public static string Get11() => cache[11] ?? StringPool.Decode(11, 112, 12);

        public static string Get12() => cache[12] ?? StringPool.Decode(12, 124, 15);

        public static string Get13() => cache[13] ?? StringPool.Decode(13, 139, 19);

        public static string Get14() => cache[14] ?? StringPool.Decode(14, 158, 19);

        public static string Get15() => cache[15] ?? StringPool.Decode(15, 177, 13);

        public static string Get16() => cache[16] ?? StringPool.Decode(16, 190, 16);

        public static string Get17() => cache[17] ?? StringPool.Decode(17, 206, 15);

        public static string Get18() => cache[18] ?? StringPool.Decode(18, 221, 10);

        public static string Get19() => cache[19] ?? StringPool.Decode(19, 231, 16);

        /// <summary>
        /// A one-byte slice at offset 247. Because it ends at 248, both Get21 and Get22 start
        /// there.
        /// </summary>
        public static string Get20() => cache[20] ?? StringPool.Decode(20, 247, 1);

        /// <summary>
        /// A zero-length slice: GetString with a count of 0 returns an empty string, which is not
        /// null. So slot 21 is filled after the first call, and later calls return it without
        /// decoding. It takes up no bytes, which is why Get22 shares its offset 248.
        /// </summary>
        public static string Get21() => cache[21] ?? StringPool.Decode(21, 248, 0);

        /// <summary>
        /// Starts at the same offset 248 as Get21 but reads one byte, ending at 249, where Get23
        /// begins. Two accessors can share a start only because the earlier one has length zero.
        /// </summary>
        public static string Get22() => cache[22] ?? StringPool.Decode(22, 248, 1);

        public static string Get23() => cache[23] ?? StringPool.Decode(23, 249, 17);

        public static string Get24() => cache[24] ?? StringPool.Decode(24, 266, 12);

        public static string Get25() => cache[25] ?? StringPool.Decode(25, 278, 21);

        public static string Get26() => cache[26] ?? StringPool.Decode(26, 299, 21);

        public static string Get27() => cache[27] ?? StringPool.Decode(27, 320, 16);

        public static string Get28() => cache[28] ?? StringPool.Decode(28, 336, 17);

        public static string Get29() => cache[29] ?? StringPool.Decode(29, 353, 14);

        public static string Get30() => cache[30] ?? StringPool.Decode(30, 367, 19);

        public static string Get31() => cache[31] ?? StringPool.Decode(31, 386, 9);

        public static string Get32() => cache[32] ?? StringPool.Decode(32, 395, 14);

        public static string Get33() => cache[33] ?? StringPool.Decode(33, 409, 9);

        public static string Get34() => cache[34] ?? StringPool.Decode(34, 418, 15);

        public static string Get35() => cache[35] ?? StringPool.Decode(35, 433, 19);

        public static string Get36() => cache[36] ?? StringPool.Decode(36, 452, 8);

        public static string Get37() => cache[37] ?? StringPool.Decode(37, 460, 7);

        public static string Get38() => cache[38] ?? StringPool.Decode(38, 467, 11);

        /// <summary>
        /// Eighteen bytes from 478 end at 496, the start of Get40. If bytes were inserted into data
        /// at 496, every later offset would have to grow by the same count, or the following
        /// accessors would read shifted slices.
        /// </summary>
        public static string Get39() => cache[39] ?? StringPool.Decode(39, 478, 18);

        public static string Get40() => cache[40] ?? StringPool.Decode(40, 496, 4);

        public static string Get41() => cache[41] ?? StringPool.Decode(41, 500, 5);

        public static string Get42() => cache[42] ?? StringPool.Decode(42, 505, 8);

        public static string Get43() => cache[43] ?? StringPool.Decode(43, 513, 5);

        public static string Get44() => cache[44] ?? StringPool.Decode(44, 518, 6);

        public static string Get45() => cache[45] ?? StringPool.Decode(45, 524, 19);

        public static string Get46() => cache[46] ?? StringPool.Decode(46, 543, 6);

        public static string Get47() => cache[47] ?? StringPool.Decode(47, 549, 17);

        public static string Get48() => cache[48] ?? StringPool.Decode(48, 566, 10);

        public static string Get49() => cache[49] ?? StringPool.Decode(49, 576, 11);

        public static string Get50() => cache[50] ?? StringPool.Decode(50, 587, 9);

        public static string Get51() => cache[51] ?? StringPool.Decode(51, 596, 10);

        public static string Get52() => cache[52] ?? StringPool.Decode(52, 606, 14);

        public static string Get53() => cache[53] ?? StringPool.Decode(53, 620, 6);

        public static string Get54() => cache[54] ?? StringPool.Decode(54, 626, 10);

        public static string Get55() => cache[55] ?? StringPool.Decode(55, 636, 11);

        public static string Get56() => cache[56] ?? StringPool.Decode(56, 647, 10);

        public static string Get57() => cache[57] ?? StringPool.Decode(57, 657, 17);

        public static string Get58() => cache[58] ?? StringPool.Decode(58, 674, 8);

        public static string Get59() => cache[59] ?? StringPool.Decode(59, 682, 9);

        /// <summary>
        /// Two bytes from 691 to 692; a slice this short decodes to a single character when the two
        /// bytes form one UTF-8 sequence, and to two when each byte is below 0x80.
        /// </summary>
        public static string Get60() => cache[60] ?? StringPool.Decode(60, 691, 2);

        public static string Get61() => cache[61] ?? StringPool.Decode(61, 693, 10);

        public static string Get62() => cache[62] ?? StringPool.Decode(62, 703, 8);

        public static string Get63() => cache[63] ?? StringPool.Decode(63, 711, 11);

        public static string Get64() => cache[64] ?? StringPool.Decode(64, 722, 11);

        public static string Get65() => cache[65] ?? StringPool.Decode(65, 733, 9);

        public static string Get66() => cache[66] ?? StringPool.Decode(66, 742, 14);

        public static string Get67() => cache[67] ?? StringPool.Decode(67, 756, 8);

        public static string Get68() => cache[68] ?? StringPool.Decode(68, 764, 3);

        public static string Get69() => cache[69] ?? StringPool.Decode(69, 767, 6);

        public static string Get70() => cache[70] ?? StringPool.Decode(70, 773, 4);

        public static string Get71() => cache[71] ?? StringPool.Decode(71, 777, 18);

        public static string Get72() => cache[72] ?? StringPool.Decode(72, 795, 12);

        public static string Get73() => cache[73] ?? StringPool.Decode(73, 807, 13);

        public static string Get74() => cache[74] ?? StringPool.Decode(74, 820, 22);

        public static string Get75() => cache[75] ?? StringPool.Decode(75, 842, 23);

        /// <summary>
        /// Thirty bytes from 865 to 894, the longest slice before Get289; 865 + 30 = 895 is where
        /// Get77 starts.
        /// </summary>
        public static string Get76() => cache[76] ?? StringPool.Decode(76, 865, 30);

        public static string Get77() => cache[77] ?? StringPool.Decode(77, 895, 22);

        public static string Get78() => cache[78] ?? StringPool.Decode(78, 917, 13);

        public static string Get79() => cache[79] ?? StringPool.Decode(79, 930, 7);

        public static string Get80() => cache[80] ?? StringPool.Decode(80, 937, 15);

        public static string Get81() => cache[81] ?? StringPool.Decode(81, 952, 13);

        public static string Get82() => cache[82] ?? StringPool.Decode(82, 965, 13);

        public static string Get83() => cache[83] ?? StringPool.Decode(83, 978, 20);

        public static string Get84() => cache[84] ?? StringPool.Decode(84, 998, 3);

        public static string Get85() => cache[85] ?? StringPool.Decode(85, 1001, 3);

        public static string Get86() => cache[86] ?? StringPool.Decode(86, 1004, 5);

        public static string Get87() => cache[87] ?? StringPool.Decode(87, 1009, 9);

        public static string Get88() => cache[88] ?? StringPool.Decode(88, 1018, 14);

        public static string Get89() => cache[89] ?? StringPool.Decode(89, 1032, 5);

        public static string Get90() => cache[90] ?? StringPool.Decode(90, 1037, 4);

        public static string Get91() => cache[91] ?? StringPool.Decode(91, 1041, 9);

        public static string Get92() => cache[92] ?? StringPool.Decode(92, 1050, 10);

        public static string Get93() => cache[93] ?? StringPool.Decode(93, 1060, 6);

        /// <summary>
        /// Twelve bytes from 1066 to 1077, so Get95 starts at 1078.
        /// </summary>
        public static string Get94() => cache[94] ?? StringPool.Decode(94, 1066, 12);

        public static string Get95() => cache[95] ?? StringPool.Decode(95, 1078, 8);

        public static string Get96() => cache[96] ?? StringPool.Decode(96, 1086, 7);

        public static string Get97() => cache[97] ?? StringPool.Decode(97, 1093, 10);

        public static string Get98() => cache[98] ?? StringPool.Decode(98, 1103, 11);

        public static string Get99() => cache[99] ?? StringPool.Decode(99, 1114, 8);

        public static string Get100() => cache[100] ?? StringPool.Decode(100, 1122, 6);

        public static string Get101() => cache[101] ?? StringPool.Decode(101, 1128, 12);

        public static string Get102() => cache[102] ?? StringPool.Decode(102, 1140, 11);

        public static string Get103() => cache[103] ?? StringPool.Decode(103, 1151, 9);

        /// <summary>
        /// Get104 and Get105 each read 19 bytes, from 1160 and 1179; 1179 + 19 = 1198 is the start
        /// of Get106.
        /// </summary>
        public static string Get104() => cache[104] ?? StringPool.Decode(104, 1160, 19);

        public static string Get105() => cache[105] ?? StringPool.Decode(105, 1179, 19);

        public static string Get106() => cache[106] ?? StringPool.Decode(106, 1198, 17);

        public static string Get107() => cache[107] ?? StringPool.Decode(107, 1215, 17);

        public static string Get108() => cache[108] ?? StringPool.Decode(108, 1232, 16);

        public static string Get109() => cache[109] ?? StringPool.Decode(109, 1248, 11);

        public static string Get110() => cache[110] ?? StringPool.Decode(110, 1259, 12);

        public static string Get111() => cache[111] ?? StringPool.Decode(111, 1271, 16);

        public static string Get112() => cache[112] ?? StringPool.Decode(112, 1287, 14);

        public static string Get113() => cache[113] ?? StringPool.Decode(113, 1301, 13);

        public static string Get114() => cache[114] ?? StringPool.Decode(114, 1314, 14);

        public static string Get115() => cache[115] ?? StringPool.Decode(115, 1328, 13);

        /// <summary>
        /// Four bytes from 1341 to 1344, so Get117 starts at 1345.
        /// </summary>
        public static string Get116() => cache[116] ?? StringPool.Decode(116, 1341, 4);

        public static string Get117() => cache[117] ?? StringPool.Decode(117, 1345, 8);

        public static string Get118() => cache[118] ?? StringPool.Decode(118, 1353, 13);

        public static string Get119() => cache[119] ?? StringPool.Decode(119, 1366, 12);

        public static string Get120() => cache[120] ?? StringPool.Decode(120, 1378, 12);

        public static string Get121() => cache[121] ?? StringPool.Decode(121, 1390, 13);

        public static string Get122() => cache[122] ?? StringPool.Decode(122, 1403, 13);

        public static string Get123() => cache[123] ?? StringPool.Decode(123, 1416, 2);

        public static string Get124() => cache[124] ?? StringPool.Decode(124, 1418, 4);

        public static string Get125() => cache[125] ?? StringPool.Decode(125, 1422, 6);

        /// <summary>
        /// One byte at 1428, ending at 1429, where Get127 starts. A single byte decodes to one
        /// character when it is below 0x80 and to U+FFFD otherwise, since a lone byte at or above
        /// 0x80 is not a complete UTF-8 sequence.
        /// </summary>
        public static string Get126() => cache[126] ?? StringPool.Decode(126, 1428, 1);

        public static string Get127() => cache[127] ?? StringPool.Decode(127, 1429, 6);

        public static string Get128() => cache[128] ?? StringPool.Decode(128, 1435, 5);

        public static string Get129() => cache[129] ?? StringPool.Decode(129, 1440, 3);

        public static string Get130() => cache[130] ?? StringPool.Decode(130, 1443, 3);

        public static string Get131() => cache[131] ?? StringPool.Decode(131, 1446, 3);

        public static string Get132() => cache[132] ?? StringPool.Decode(132, 1449, 9);

        public static string Get133() => cache[133] ?? StringPool.Decode(133, 1458, 14);

        public static string Get134() => cache[134] ?? StringPool.Decode(134, 1472, 18);

        /// <summary>
        /// Nineteen bytes from 1490; 1490 + 19 = 1509, the offset of Get136.
        /// </summary>
        public static string Get135() => cache[135] ?? StringPool.Decode(135, 1490, 19);

        public static string Get136() => cache[136] ?? StringPool.Decode(136, 1509, 18);

        public static string Get137() => cache[137] ?? StringPool.Decode(137, 1527, 19);

        public static string Get138() => cache[138] ?? StringPool.Decode(138, 1546, 20);

        public static string Get139() => cache[139] ?? StringPool.Decode(139, 1566, 13);

        public static string Get140() => cache[140] ?? StringPool.Decode(140, 1579, 8);

        public static string Get141() => cache[141] ?? StringPool.Decode(141, 1587, 9);

        public static string Get142() => cache[142] ?? StringPool.Decode(142, 1596, 13);

        public static string Get143() => cache[143] ?? StringPool.Decode(143, 1609, 9);

        public static string Get144() => cache[144] ?? StringPool.Decode(144, 1618, 14);

        public static string Get145() => cache[145] ?? StringPool.Decode(145, 1632, 13);

        public static string Get146() => cache[146] ?? StringPool.Decode(146, 1645, 15);

        public static string Get147() => cache[147] ?? StringPool.Decode(147, 1660, 10);

        public static string Get148() => cache[148] ?? StringPool.Decode(148, 1670, 18);

        public static string Get149() => cache[149] ?? StringPool.Decode(149, 1688, 20);

        public static string Get150() => cache[150] ?? StringPool.Decode(150, 1708, 19);

        public static string Get151() => cache[151] ?? StringPool.Decode(151, 1727, 18);

        /// <summary>
        /// Twenty-seven bytes from 1745 to 1771; 1745 + 27 = 1772 is the offset Get153 uses.
        /// </summary>
        public static string Get152() => cache[152] ?? StringPool.Decode(152, 1745, 27);

        public static string Get153() => cache[153] ?? StringPool.Decode(153, 1772, 14);

        public static string Get154() => cache[154] ?? StringPool.Decode(154, 1786, 14);

        public static string Get155() => cache[155] ?? StringPool.Decode(155, 1800, 14);

        public static string Get156() => cache[156] ?? StringPool.Decode(156, 1814, 13);

        public static string Get157() => cache[157] ?? StringPool.Decode(157, 1827, 10);

        public static string Get158() => cache[158] ?? StringPool.Decode(158, 1837, 13);

        public static string Get159() => cache[159] ?? StringPool.Decode(159, 1850, 15);

        /// <summary>
        /// Get160, Get161 and Get164 each read a single byte, at 1865, 1866 and 1877. Get162 and
        /// Get163 take 3 and 7 bytes in between: 1867 + 3 = 1870 and 1870 + 7 = 1877.
        /// </summary>
        public static string Get160() => cache[160] ?? StringPool.Decode(160, 1865, 1);

        public static string Get161() => cache[161] ?? StringPool.Decode(161, 1866, 1);

        public static string Get162() => cache[162] ?? StringPool.Decode(162, 1867, 3);

        public static string Get163() => cache[163] ?? StringPool.Decode(163, 1870, 7);

        public static string Get164() => cache[164] ?? StringPool.Decode(164, 1877, 1);

        public static string Get165() => cache[165] ?? StringPool.Decode(165, 1878, 13);

        public static string Get166() => cache[166] ?? StringPool.Decode(166, 1891, 5);

        public static string Get167() => cache[167] ?? StringPool.Decode(167, 1896, 11);

        public static string Get168() => cache[168] ?? StringPool.Decode(168, 1907, 7);

        public static string Get169() => cache[169] ?? StringPool.Decode(169, 1914, 16);

        public static string Get170() => cache[170] ?? StringPool.Decode(170, 1930, 14);

        public static string Get171() => cache[171] ?? StringPool.Decode(171, 1944, 12);

        public static string Get172() => cache[172] ?? StringPool.Decode(172, 1956, 13);

        /// <summary>
        /// Twenty-four bytes from 1969, then Get174 reads 26 from 1993; 1969 + 24 = 1993 and 1993 +
        /// 26 = 2019 link the pair to Get175.
        /// </summary>
        public static string Get173() => cache[173] ?? StringPool.Decode(173, 1969, 24);

        public static string Get174() => cache[174] ?? StringPool.Decode(174, 1993, 26);

        public static string Get175() => cache[175] ?? StringPool.Decode(175, 2019, 12);

        public static string Get176() => cache[176] ?? StringPool.Decode(176, 2031, 26);

        public static string Get177() => cache[177] ?? StringPool.Decode(177, 2057, 25);

        public static string Get178() => cache[178] ?? StringPool.Decode(178, 2082, 8);

        public static string Get179() => cache[179] ?? StringPool.Decode(179, 2090, 9);

        public static string Get180() => cache[180] ?? StringPool.Decode(180, 2099, 14);

        public static string Get181() => cache[181] ?? StringPool.Decode(181, 2113, 22);

        public static string Get182() => cache[182] ?? StringPool.Decode(182, 2135, 16);

        public static string Get183() => cache[183] ?? StringPool.Decode(183, 2151, 12);

        public static string Get184() => cache[184] ?? StringPool.Decode(184, 2163, 11);

        public static string Get185() => cache[185] ?? StringPool.Decode(185, 2174, 12);

        public static string Get186() => cache[186] ?? StringPool.Decode(186, 2186, 6);

        public static string Get187() => cache[187] ?? StringPool.Decode(187, 2192, 15);

        public static string Get188() => cache[188] ?? StringPool.Decode(188, 2207, 11);

        /// <summary>
        /// Fourteen bytes from 2218 to 2231; Get190 picks up at 2232.
        /// </summary>
        public static string Get189() => cache[189] ?? StringPool.Decode(189, 2218, 14);

        public static string Get190() => cache[190] ?? StringPool.Decode(190, 2232, 12);

        public static string Get191() => cache[191] ?? StringPool.Decode(191, 2244, 18);

        public static string Get192() => cache[192] ?? StringPool.Decode(192, 2262, 12);

        public static string Get193() => cache[193] ?? StringPool.Decode(193, 2274, 16);

        public static string Get194() => cache[194] ?? StringPool.Decode(194, 2290, 11);

        public static string Get195() => cache[195] ?? StringPool.Decode(195, 2301, 15);

        public static string Get196() => cache[196] ?? StringPool.Decode(196, 2316, 13);

        public static string Get197() => cache[197] ?? StringPool.Decode(197, 2329, 9);

        public static string Get198() => cache[198] ?? StringPool.Decode(198, 2338, 11);

        public static string Get199() => cache[199] ?? StringPool.Decode(199, 2349, 18);

        public static string Get200() => cache[200] ?? StringPool.Decode(200, 2367, 15);

        public static string Get201() => cache[201] ?? StringPool.Decode(201, 2382, 16);

        public static string Get202() => cache[202] ?? StringPool.Decode(202, 2398, 19);

        public static string Get203() => cache[203] ?? StringPool.Decode(203, 2417, 10);

        public static string Get204() => cache[204] ?? StringPool.Decode(204, 2427, 17);

        public static string Get205() => cache[205] ?? StringPool.Decode(205, 2444, 14);

        public static string Get206() => cache[206] ?? StringPool.Decode(206, 2458, 11);

        public static string Get207() => cache[207] ?? StringPool.Decode(207, 2469, 15);

        public static string Get208() => cache[208] ?? StringPool.Decode(208, 2484, 16);

        /// <summary>
        /// Eleven bytes from 2500 to 2510, so Get210 starts at 2511.
        /// </summary>
        public static string Get209() => cache[209] ?? StringPool.Decode(209, 2500, 11);

        public static string Get210() => cache[210] ?? StringPool.Decode(210, 2511, 18);

        public static string Get211() => cache[211] ?? StringPool.Decode(211, 2529, 10);

        public static string Get212() => cache[212] ?? StringPool.Decode(212, 2539, 11);

        public static string Get213() => cache[213] ?? StringPool.Decode(213, 2550, 13);

        public static string Get214() => cache[214] ?? StringPool.Decode(214, 2563, 14);

        public static string Get215() => cache[215] ?? StringPool.Decode(215, 2577, 14);

        public static string Get216() => cache[216] ?? StringPool.Decode(216, 2591, 11);

        public static string Get217() => cache[217] ?? StringPool.Decode(217, 2602, 17);

        public static string Get218() => cache[218] ?? StringPool.Decode(218, 2619, 20);

        public static string Get219() => cache[219] ?? StringPool.Decode(219, 2639, 14);

        public static string Get220() => cache[220] ?? StringPool.Decode(220, 2653, 14);

        public static string Get221() => cache[221] ?? StringPool.Decode(221, 2667, 15);

        public static string Get222() => cache[222] ?? StringPool.Decode(222, 2682, 17);

        public static string Get223() => cache[223] ?? StringPool.Decode(223, 2699, 8);

        /// <summary>
        /// Get224 and Get225 each read 15 bytes, from 2707 and 2722, ending together at 2737, where
        /// Get226 starts.
        /// </summary>
        public static string Get224() => cache[224] ?? StringPool.Decode(224, 2707, 15);

        public static string Get225() => cache[225] ?? StringPool.Decode(225, 2722, 15);

        public static string Get226() => cache[226] ?? StringPool.Decode(226, 2737, 18);

        public static string Get227() => cache[227] ?? StringPool.Decode(227, 2755, 14);

        public static string Get228() => cache[228] ?? StringPool.Decode(228, 2769, 8);

        public static string Get229() => cache[229] ?? StringPool.Decode(229, 2777, 8);

        public static string Get230() => cache[230] ?? StringPool.Decode(230, 2785, 14);

        public static string Get231() => cache[231] ?? StringPool.Decode(231, 2799, 11);

        public static string Get232() => cache[232] ?? StringPool.Decode(232, 2810, 7);

        public static string Get233() => cache[233] ?? StringPool.Decode(233, 2817, 9);

        public static string Get234() => cache[234] ?? StringPool.Decode(234, 2826, 10);

        public static string Get235() => cache[235] ?? StringPool.Decode(235, 2836, 9);

        public static string Get236() => cache[236] ?? StringPool.Decode(236, 2845, 17);

        public static string Get237() => cache[237] ?? StringPool.Decode(237, 2862, 18);

        public static string Get238() => cache[238] ?? StringPool.Decode(238, 2880, 23);

        public static string Get239() => cache[239] ?? StringPool.Decode(239, 2903, 11);

        public static string Get240() => cache[240] ?? StringPool.Decode(240, 2914, 17);

        public static string Get241() => cache[241] ?? StringPool.Decode(241, 2931, 17);

        public static string Get242() => cache[242] ?? StringPool.Decode(242, 2948, 20);

        public static string Get243() => cache[243] ?? StringPool.Decode(243, 2968, 21);

        public static string Get244() => cache[244] ?? StringPool.Decode(244, 2989, 22);

        /// <summary>
        /// Twenty-seven bytes from 3011 to 3037; Get246 continues at 3038.
        /// </summary>
        public static string Get245() => cache[245] ?? StringPool.Decode(245, 3011, 27);

        public static string Get246() => cache[246] ?? StringPool.Decode(246, 3038, 16);

        public static string Get247() => cache[247] ?? StringPool.Decode(247, 3054, 4);

        /// <summary>
        /// Twenty-nine bytes from 3058, ending at 3087, the start of Get249; among entries below
        /// 289, only Get76 reads more.
        /// </summary>
        public static string Get248() => cache[248] ?? StringPool.Decode(248, 3058, 29);

        public static string Get249() => cache[249] ?? StringPool.Decode(249, 3087, 24);

        public static string Get250() => cache[250] ?? StringPool.Decode(250, 3111, 16);

        public static string Get251() => cache[251] ?? StringPool.Decode(251, 3127, 17);

        public static string Get252() => cache[252] ?? StringPool.Decode(252, 3144, 10);

        public static string Get253() => cache[253] ?? StringPool.Decode(253, 3154, 12);

        public static string Get254() => cache[254] ?? StringPool.Decode(254, 3166, 15);

        public static string Get255() => cache[255] ?? StringPool.Decode(255, 3181, 10);

        public static string Get256() => cache[256] ?? StringPool.Decode(256, 3191, 12);

        public static string Get257() => cache[257] ?? StringPool.Decode(257, 3203, 13);

        public static string Get258() => cache[258] ?? StringPool.Decode(258, 3216, 14);

        public static string Get259() => cache[259] ?? StringPool.Decode(259, 3230, 9);

        public static string Get260() => cache[260] ?? StringPool.Decode(260, 3239, 13);

        public static string Get261() => cache[261] ?? StringPool.Decode(261, 3252, 8);

        public static string Get262() => cache[262] ?? StringPool.Decode(262, 3260, 11);

        public static string Get263() => cache[263] ?? StringPool.Decode(263, 3271, 9);

        public static string Get264() => cache[264] ?? StringPool.Decode(264, 3280, 11);

        public static string Get265() => cache[265] ?? StringPool.Decode(265, 3291, 15);

        public static string Get266() => cache[266] ?? StringPool.Decode(266, 3306, 16);

        public static string Get267() => cache[267] ?? StringPool.Decode(267, 3322, 12);

        public static string Get268() => cache[268] ?? StringPool.Decode(268, 3334, 13);

        /// <summary>
        /// Twelve bytes from 3347; 3347 + 12 = 3359 is the offset Get270 uses.
        /// </summary>
        public static string Get269() => cache[269] ?? StringPool.Decode(269, 3347, 12);

        public static string Get270() => cache[270] ?? StringPool.Decode(270, 3359, 19);

        public static string Get271() => cache[271] ?? StringPool.Decode(271, 3378, 16);

        public static string Get272() => cache[272] ?? StringPool.Decode(272, 3394, 14);

        public static string Get273() => cache[273] ?? StringPool.Decode(273, 3408, 11);

        public static string Get274() => cache[274] ?? StringPool.Decode(274, 3419, 17);

        public static string Get275() => cache[275] ?? StringPool.Decode(275, 3436, 14);

        public static string Get276() => cache[276] ?? StringPool.Decode(276, 3450, 10);

        public static string Get277() => cache[277] ?? StringPool.Decode(277, 3460, 10);

        public static string Get278() => cache[278] ?? StringPool.Decode(278, 3470, 10);

        public static string Get279() => cache[279] ?? StringPool.Decode(279, 3480, 12);

        public static string Get280() => cache[280] ?? StringPool.Decode(280, 3492, 12);

        public static string Get281() => cache[281] ?? StringPool.Decode(281, 3504, 16);

        public static string Get282() => cache[282] ?? StringPool.Decode(282, 3520, 13);

        public static string Get283() => cache[283] ?? StringPool.Decode(283, 3533, 11);

        public static string Get284() => cache[284] ?? StringPool.Decode(284, 3544, 14);

        public static string Get285() => cache[285] ?? StringPool.Decode(285, 3558, 18);

        public static string Get286() => cache[286] ?? StringPool.Decode(286, 3576, 12);

        public static string Get287() => cache[287] ?? StringPool.Decode(287, 3588, 10);

        public static string Get288() => cache[288] ?? StringPool.Decode(288, 3598, 10);

        /// <summary>
        /// Begins a run of four long slices: 57 bytes from 3608, then 47, 103 and 61. The run
        /// covers bytes 3608 to 3875, and Get293 resumes at 3876. Long entries follow the same memo
        /// rule, so only the first call pays the decoding cost.
        /// </summary>
        public static string Get289() => cache[289] ?? StringPool.Decode(289, 3608, 57);

        public static string Get290() => cache[290] ?? StringPool.Decode(290, 3665, 47);

        /// <summary>
        /// The largest slice in the table, 103 bytes from 3712 up to 3815, where Get292 starts. Its
        /// first call builds a string of at most 103 characters, fewer if some byte sequences are
        /// multi-byte.
        /// </summary>
        public static string Get291() => cache[291] ?? StringPool.Decode(291, 3712, 103);

        public static string Get292() => cache[292] ?? StringPool.Decode(292, 3815, 61);

        public static string Get293() => cache[293] ?? StringPool.Decode(293, 3876, 13);

        public static string Get294() => cache[294] ?? StringPool.Decode(294, 3889, 20);

        public static string Get295() => cache[295] ?? StringPool.Decode(295, 3909, 19);

        public static string Get296() => cache[296] ?? StringPool.Decode(296, 3928, 23);

        public static string Get297() => cache[297] ?? StringPool.Decode(297, 3951, 17);

        public static string Get298() => cache[298] ?? StringPool.Decode(298, 3968, 8);

        /// <summary>
        /// Ten bytes from 3976 to 3985; Get300 starts at 3986.
        /// </summary>
        public static string Get299() => cache[299] ?? StringPool.Decode(299, 3976, 10);

        public static string Get300() => cache[300] ?? StringPool.Decode(300, 3986, 13);

        public static string Get301() => cache[301] ?? StringPool.Decode(301, 3999, 10);

        public static string Get302() => cache[302] ?? StringPool.Decode(302, 4009, 13);

        public static string Get303() => cache[303] ?? StringPool.Decode(303, 4022, 8);

        /// <summary>
        /// A single byte at 4030, followed by Get305 at 4031 for 3 bytes and Get306 at 4034 for 2,
        /// which ends at 4036 for Get307.
        /// </summary>
        public static string Get304() => cache[304] ?? StringPool.Decode(304, 4030, 1);

        public static string Get305() => cache[305] ?? StringPool.Decode(305, 4031, 3);

        public static string Get306() => cache[306] ?? StringPool.Decode(306, 4034, 2);

        public static string Get307() => cache[307] ?? StringPool.Decode(307, 4036, 9);

        public static string Get308() => cache[308] ?? StringPool.Decode(308, 4045, 7);

        public static string Get309() => cache[309] ?? StringPool.Decode(309, 4052, 8);

        public static string Get310() => cache[310] ?? StringPool.Decode(310, 4060, 8);

        public static string Get311() => cache[311] ?? StringPool.Decode(311, 4068, 15);

        public static string Get312() => cache[312] ?? StringPool.Decode(312, 4083, 16);

        public static string Get313() => cache[313] ?? StringPool.Decode(313, 4099, 25);

        /// <summary>
        /// Twenty-four bytes from 4124; 4124 + 24 = 4148, the offset of Get315.
        /// </summary>
        public static string Get314() => cache[314] ?? StringPool.Decode(314, 4124, 24);

        public static string Get315() => cache[315] ?? StringPool.Decode(315, 4148, 17);

        public static string Get316() => cache[316] ?? StringPool.Decode(316, 4165, 20);

        public static string Get317() => cache[317] ?? StringPool.Decode(317, 4185, 22);

        public static string Get318() => cache[318] ?? StringPool.Decode(318, 4207, 25);

        public static string Get319() => cache[319] ?? StringPool.Decode(319, 4232, 21);

        public static string Get320() => cache[320] ?? StringPool.Decode(320, 4253, 25);

        public static string Get321() => cache[321] ?? StringPool.Decode(321, 4278, 16);

        public static string Get322() => cache[322] ?? StringPool.Decode(322, 4294, 13);

        public static string Get323() => cache[323] ?? StringPool.Decode(323, 4307, 17);

        public static string Get324() => cache[324] ?? StringPool.Decode(324, 4324, 18);

        public static string Get325() => cache[325] ?? StringPool.Decode(325, 4342, 19);

        public static string Get326() => cache[326] ?? StringPool.Decode(326, 4361, 17);

        /// <summary>
        /// Twenty-six bytes from 4378 to 4403; Get328 begins at 4404.
        /// </summary>
        public static string Get327() => cache[327] ?? StringPool.Decode(327, 4378, 26);

        public static string Get328() => cache[328] ?? StringPool.Decode(328, 4404, 16);

        public static string Get329() => cache[329] ?? StringPool.Decode(329, 4420, 23);

        public static string Get330() => cache[330] ?? StringPool.Decode(330, 4443, 26);

        public static string Get331() => cache[331] ?? StringPool.Decode(331, 4469, 22);

        public static string Get332() => cache[332] ?? StringPool.Decode(332, 4491, 8);

        public static string Get333() => cache[333] ?? StringPool.Decode(333, 4499, 7);

        /// <summary>
        /// Fourteen bytes from 4506; 4506 + 14 = 4520 is the start of Get335.
        /// </summary>
        public static string Get334() => cache[334] ?? StringPool.Decode(334, 4506, 14);

        public static string Get335() => cache[335] ?? StringPool.Decode(335, 4520, 12);

        public static string Get336() => cache[336] ?? StringPool.Decode(336, 4532, 17);

        public static string Get337() => cache[337] ?? StringPool.Decode(337, 4549, 21);

        public static string Get338() => cache[338] ?? StringPool.Decode(338, 4570, 21);

        public static string Get339() => cache[339] ?? StringPool.Decode(339, 4591, 16);

        public static string Get340() => cache[340] ?? StringPool.Decode(340, 4607, 7);

        public static string Get341() => cache[341] ?? StringPool.Decode(341, 4614, 15);

        public static string Get342() => cache[342] ?? StringPool.Decode(342, 4629, 16);

        public static string Get343() => cache[343] ?? StringPool.Decode(343, 4645, 14);

        public static string Get344() => cache[344] ?? StringPool.Decode(344, 4659, 12);

        public static string Get345() => cache[345] ?? StringPool.Decode(345, 4671, 16);

        /// <summary>
        /// Twenty-one bytes from 4687, ending at 4708, where the five-byte Get347 starts.
        /// </summary>
        public static string Get346() => cache[346] ?? StringPool.Decode(346, 4687, 21);

        public static string Get347() => cache[347] ?? StringPool.Decode(347, 4708, 5);

        public static string Get348() => cache[348] ?? StringPool.Decode(348, 4713, 11);

        public static string Get349() => cache[349] ?? StringPool.Decode(349, 4724, 8);

        public static string Get350() => cache[350] ?? StringPool.Decode(350, 4732, 12);

        public static string Get351() => cache[351] ?? StringPool.Decode(351, 4744, 15);

        public static string Get352() => cache[352] ?? StringPool.Decode(352, 4759, 15);

        /// <summary>
        /// Twenty-four bytes from 4774 to 4797; Get354 then reads 10 bytes from 4798 to 4807.
        /// </summary>
        public static string Get353() => cache[353] ?? StringPool.Decode(353, 4774, 24);

        public static string Get354() => cache[354] ?? StringPool.Decode(354, 4798, 10);

        /// <summary>
        /// The last entry: 15 bytes from 4808. So 4808 + 15 = 4823 is the minimum length data must
        /// have, and since slot 355 is the highest cache index read, cache needs at least 356
        /// slots.
        /// </summary>
        public static string Get355() => cache[355] ?? StringPool.Decode(355, 4808, 15);
    }
}
