/*
 * Serves a fixed table of 375 strings whose UTF-8 bytes sit back to back in one shared byte array,
 * and decodes each string only when it is first requested. Each numbered accessor passes its own
 * slot index, byte offset and byte length to DecodeString. DecodeString turns that span into a
 * string and stores it in the matching slot of CachedStrings, so later calls return the stored
 * string at the null check without reading the bytes again. The spans are contiguous, each
 * starting where the one before it ends, and run from byte 0 to byte 15330. Both static arrays
 * must be assigned before the first accessor runs.
 */
using System.Runtime.InteropServices;

namespace App.Resources
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds the UTF-8 bytes for the whole table in one block. The spans run without gaps from
        /// 0 to 15330; the last one starts at 15271 and is 59 bytes long. The array therefore needs
        /// at least 15330 bytes, or the highest accessors make GetString throw
        /// ArgumentOutOfRangeException. The field has no initializer and is null until assigned,
        /// and decoding against null throws ArgumentNullException.
        /// </summary>
        internal static byte[] EncodedData;

        /// <summary>
        /// Holds the decoded strings by accessor number, with null meaning the slot has not been
        /// decoded yet. The accessors use slots 0 through 374, so the array needs at least 375
        /// elements or the high-numbered ones throw IndexOutOfRangeException. It also starts null,
        /// so any accessor called before assignment throws NullReferenceException at the slot read,
        /// before any decoding happens.
        /// </summary>
        internal static string[] CachedStrings;

        /// <summary>
        /// Decodes one span and stores the result in its slot. Nothing here ties index to offset
        /// and length; all three numbers come only from the calling accessor. Changing the byte
        /// length of one entry in EncodedData moves the start of every span after it, and those
        /// accessors' offsets would then have to move by the same amount.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Encoding.UTF8 turns invalid byte sequences into the replacement character instead of
            // throwing, and it never returns null. After this line the slot is therefore non-null,
            // and the accessor's ?? stops routing calls here. A length of 0 gives String.Empty,
            // which is also non-null and gets cached.
            string value = System.Text.Encoding.UTF8.GetString(EncodedData, offset, length);
            // Storing the value before returning is what makes the cache fill once and stay
            // filled. No lock guards the slot, so two threads that reach an empty slot together
            // may both decode and both write. The strings they write have equal content, so
            // callers see the same text either way.
            CachedStrings[index] = value;
            // Returns the instance just stored, so the first caller gets the same object that
            // later callers read from the slot, unless a concurrent first call wrote a second,
            // equal copy.
            return value;
        }

        /// <summary>
        /// Slot 0 opens the table at byte 0 and takes 14 bytes, so the next span begins at 14.
        /// </summary>
        public static string CachedString0()
        {
            // On the first call the slot is null, so DecodeString(0, 0, 14) fills it; from then on
            // ?? returns the stored string and the bytes are not read again. Every accessor below
            // follows this same shape with its own three numbers.
            return CachedStrings[0] ?? DecodeString(0,0,14);
        }

        /// <summary>
        /// Starts at 14, just past slot 0's 14 bytes, and reads 17 bytes, ending at 31.
        /// </summary>
        public static string CachedString1()
        {
            return CachedStrings[1] ?? DecodeString(1,14,17);
        }

        /// <summary>
        /// Offset 31 is 14 + 17, and its 26 bytes end at 57.
        /// </summary>
        public static string CachedString2()
        {
            return CachedStrings[2] ?? DecodeString(2,31,26);
        }

        /// <summary>
        /// Offset 57 is 31 plus the 26 bytes of slot 2; the 49 bytes here carry the next start to
        /// 106.
        /// </summary>
        public static string CachedString3()
        {
            return CachedStrings[3] ?? DecodeString(3,57,49);
        }

        public static string CachedString4()
        {
            return CachedStrings[4] ?? DecodeString(4,106,33);
        }

        /// <summary>
        /// Reads bytes 139 through 168, 30 bytes in all; slot 6 picks up at 169.
        /// </summary>
        public static string CachedString5()
        {
            return CachedStrings[5] ?? DecodeString(5,139,30);
        }

        /// <summary>
        /// Reads 18 bytes from 169, which puts slot 7 at 187.
        /// </summary>
        public static string CachedString6()
        {
            return CachedStrings[6] ?? DecodeString(6,169,18);
        }

        public static string CachedString7()
        {
            return CachedStrings[7] ?? DecodeString(7,187,16);
        }

        /// <summary>
        /// Offset 203 follows slot 7 (187 + 16), and its 36 bytes end at 239.
        /// </summary>
        public static string CachedString8()
        {
            return CachedStrings[8] ?? DecodeString(8,203,36);
        }

        /// <summary>
        /// Reads 20 bytes from 239, ending at 259.
        /// </summary>
        public static string CachedString9()
        {
            return CachedStrings[9] ?? DecodeString(9,239,20);
        }

        public static string CachedString10()
        {
            return CachedStrings[10] ?? DecodeString(10,259,25);
        }

        /// <summary>
        /// A 10-byte span from 284, so slot 12 starts at 294.
        /// </summary>
        public static string CachedString11()
        {
            return CachedStrings[11] ?? DecodeString(11,284,10);
        }

        /// <summary>
        /// Reads 14 bytes from 294, and 294 + 14 = 308 is slot 13's offset.
        /// </summary>
        public static string CachedString12()
        {
            return CachedStrings[12] ?? DecodeString(12,294,14);
        }

        public static string CachedString13()
        {
            return CachedStrings[13] ?? DecodeString(13,308,34);
        }

        /// <summary>
        /// A short 5-byte span at 342; 342 + 5 = 347 is where slot 15 begins.
        /// </summary>
        public static string CachedString14()
        {
            return CachedStrings[14] ?? DecodeString(14,342,5);
        }

        public static string CachedString15()
        {
            return CachedStrings[15] ?? DecodeString(15,347,36);
        }

        /// <summary>
        /// The longest span so far, 191 bytes from 383 ending at 574. Caching means those bytes are
        /// decoded only on the first call.
        /// </summary>
        public static string CachedString16()
        {
            return CachedStrings[16] ?? DecodeString(16,383,191);
        }

        /// <summary>
        /// Reads 11 bytes from 574, ending at 585.
        /// </summary>
        public static string CachedString17()
        {
            return CachedStrings[17] ?? DecodeString(17,574,11);
        }

        /// <summary>
        /// Ends at 603 (585 + 18), which is the offset the next two accessors both use.
        /// </summary>
        public static string CachedString18()
        {
            return CachedStrings[18] ?? DecodeString(18,585,18);
        }

        /// <summary>
        /// Zero length at 603. GetString returns an empty string here, which is non-null, so it is
        /// cached like any other value and later calls skip DecodeString. No bytes are consumed,
        /// which is why slot 20 also starts at 603.
        /// </summary>
        public static string CachedString19()
        {
            return CachedStrings[19] ?? DecodeString(19,603,0);
        }

        /// <summary>
        /// Shares offset 603 with slot 19 without overlap, because slot 19 reads no bytes; the 48
        /// bytes here end at 651.
        /// </summary>
        public static string CachedString20()
        {
            return CachedStrings[20] ?? DecodeString(20,603,48);
        }

        /// <summary>
        /// Reads 18 bytes from 651, so slot 22's 3 bytes start at 669.
        /// </summary>
        public static string CachedString21()
        {
            return CachedStrings[21] ?? DecodeString(21,651,18);
        }

        public static string CachedString22()
        {
            return CachedStrings[22] ?? DecodeString(22,669,3);
        }

        /// <summary>
        /// One byte at 672. A single byte always decodes to exactly one character: the byte itself
        /// if it is below 0x80, otherwise the replacement character.
        /// </summary>
        public static string CachedString23()
        {
            return CachedStrings[23] ?? DecodeString(23,672,1);
        }

        /// <summary>
        /// Another one-byte span, at 673, directly after slot 23's single byte.
        /// </summary>
        public static string CachedString24()
        {
            return CachedStrings[24] ?? DecodeString(24,673,1);
        }

        public static string CachedString25()
        {
            return CachedStrings[25] ?? DecodeString(25,674,24);
        }

        /// <summary>
        /// Reads 20 bytes from 698 (674 + 24), ending at 718.
        /// </summary>
        public static string CachedString26()
        {
            return CachedStrings[26] ?? DecodeString(26,698,20);
        }

        /// <summary>
        /// Reads 35 bytes starting at 718, ending at 753.
        /// </summary>
        public static string CachedString27()
        {
            return CachedStrings[27] ?? DecodeString(27,718,35);
        }

        /// <summary>
        /// Reads 25 bytes from 753, so slot 29 starts at 778.
        /// </summary>
        public static string CachedString28()
        {
            return CachedStrings[28] ?? DecodeString(28,753,25);
        }

        public static string CachedString29()
        {
            return CachedStrings[29] ?? DecodeString(29,778,41);
        }

        public static string CachedString30()
        {
            return CachedStrings[30] ?? DecodeString(30,819,10);
        }

        /// <summary>
        /// Offset 829 follows slot 30's 10 bytes from 819; the 24 bytes here reach 853.
        /// </summary>
        public static string CachedString31()
        {
            return CachedStrings[31] ?? DecodeString(31,829,24);
        }

        public static string CachedString32()
        {
            return CachedStrings[32] ?? DecodeString(32,853,51);
        }

        /// <summary>
        /// Reads 13 bytes from 904 (853 + 51), ending at 917.
        /// </summary>
        public static string CachedString33()
        {
            return CachedStrings[33] ?? DecodeString(33,904,13);
        }

        public static string CachedString34()
        {
            return CachedStrings[34] ?? DecodeString(34,917,11);
        }

        /// <summary>
        /// Two bytes at 928. Depending on the bytes, this decodes to one or two characters, so the
        /// string's length need not match the span's length.
        /// </summary>
        public static string CachedString35()
        {
            return CachedStrings[35] ?? DecodeString(35,928,2);
        }

        public static string CachedString36()
        {
            return CachedStrings[36] ?? DecodeString(36,930,16);
        }

        public static string CachedString37()
        {
            return CachedStrings[37] ?? DecodeString(37,946,11);
        }

        /// <summary>
        /// One byte at 957, so slot 39 starts at 958.
        /// </summary>
        public static string CachedString38()
        {
            return CachedStrings[38] ?? DecodeString(38,957,1);
        }

        public static string CachedString39()
        {
            return CachedStrings[39] ?? DecodeString(39,958,3);
        }

        /// <summary>
        /// Reads 18 bytes from 961 (958 + 3), ending at 979.
        /// </summary>
        public static string CachedString40()
        {
            return CachedStrings[40] ?? DecodeString(40,961,18);
        }

        public static string CachedString41()
        {
            return CachedStrings[41] ?? DecodeString(41,979,4);
        }

        /// <summary>
        /// Reads 19 bytes from 983, ending at 1002.
        /// </summary>
        public static string CachedString42()
        {
            return CachedStrings[42] ?? DecodeString(42,983,19);
        }

        public static string CachedString43()
        {
            return CachedStrings[43] ?? DecodeString(43,1002,10);
        }

        /// <summary>
        /// Reads 7 bytes from 1012, so slot 45 begins at 1019.
        /// </summary>
        public static string CachedString44()
        {
            return CachedStrings[44] ?? DecodeString(44,1012,7);
        }

        public static string CachedString45()
        {
            return CachedStrings[45] ?? DecodeString(45,1019,15);
        }

        public static string CachedString46()
        {
            return CachedStrings[46] ?? DecodeString(46,1034,13);
        }

        /// <summary>
        /// Reads 103 bytes from 1047; 1047 + 103 = 1150 is slot 48's offset.
        /// </summary>
        public static string CachedString47()
        {
            return CachedStrings[47] ?? DecodeString(47,1047,103);
        }

        public static string CachedString48()
        {
            return CachedStrings[48] ?? DecodeString(48,1150,35);
        }

        /// <summary>
        /// Reads 37 bytes from 1185 (1150 + 35), ending at 1222.
        /// </summary>
        public static string CachedString49()
        {
            return CachedStrings[49] ?? DecodeString(49,1185,37);
        }

        public static string CachedString50()
        {
            return CachedStrings[50] ?? DecodeString(50,1222,10);
        }

        public static string CachedString51()
        {
            return CachedStrings[51] ?? DecodeString(51,1232,17);
        }

        public static string CachedString52()
        {
            return CachedStrings[52] ?? DecodeString(52,1249,9);
        }

        /// <summary>
        /// Reads 110 bytes from 1258, ending at 1368, where slot 54 starts.
        /// </summary>
        public static string CachedString53()
        {
            return CachedStrings[53] ?? DecodeString(53,1258,110);
        }

        /// <summary>
        /// Reads 361 bytes from 1368 to 1729, one of the larger spans in the table.
        /// </summary>
        public static string CachedString54()
        {
            return CachedStrings[54] ?? DecodeString(54,1368,361);
        }

        public static string CachedString55()
        {
            return CachedStrings[55] ?? DecodeString(55,1729,52);
        }

        /// <summary>
        /// Reads 131 bytes from 1781 (1729 + 52), ending at 1912.
        /// </summary>
        public static string CachedString56()
        {
            return CachedStrings[56] ?? DecodeString(56,1781,131);
        }

        /// <summary>
        /// Reads 222 bytes starting at 1912, ending at 2134.
        /// </summary>
        public static string CachedString57()
        {
            return CachedStrings[57] ?? DecodeString(57,1912,222);
        }

        public static string CachedString58()
        {
            return CachedStrings[58] ?? DecodeString(58,2134,38);
        }

        public static string CachedString59()
        {
            return CachedStrings[59] ?? DecodeString(59,2172,78);
        }

        public static string CachedString60()
        {
            return CachedStrings[60] ?? DecodeString(60,2250,8);
        }

        public static string CachedString61()
        {
            return CachedStrings[61] ?? DecodeString(61,2258,35);
        }

        /// <summary>
        /// Reads 61 bytes from 2293, so slot 63 begins at 2354.
        /// </summary>
        public static string CachedString62()
        {
            return CachedStrings[62] ?? DecodeString(62,2293,61);
        }

        public static string CachedString63()
        {
            return CachedStrings[63] ?? DecodeString(63,2354,31);
        }

        /// <summary>
        /// Reads 87 bytes from 2385 (2354 + 31), ending at 2472.
        /// </summary>
        public static string CachedString64()
        {
            return CachedStrings[64] ?? DecodeString(64,2385,87);
        }

        public static string CachedString65()
        {
            return CachedStrings[65] ?? DecodeString(65,2472,43);
        }

        public static string CachedString66()
        {
            return CachedStrings[66] ?? DecodeString(66,2515,19);
        }

        public static string CachedString67()
        {
            return CachedStrings[67] ?? DecodeString(67,2534,35);
        }

        public static string CachedString68()
        {
            return CachedStrings[68] ?? DecodeString(68,2569,19);
        }

        /// <summary>
        /// Slots 69 and 70 take one byte each, at 2588 and 2589, so slot 71 starts two bytes later
        /// at 2590.
        /// </summary>
        public static string CachedString69()
        {
            return CachedStrings[69] ?? DecodeString(69,2588,1);
        }

        public static string CachedString70()
        {
            return CachedStrings[70] ?? DecodeString(70,2589,1);
        }

        /// <summary>
        /// Reads 381 bytes from 2590, ending at 2971.
        /// </summary>
        public static string CachedString71()
        {
            return CachedStrings[71] ?? DecodeString(71,2590,381);
        }

        public static string CachedString72()
        {
            return CachedStrings[72] ?? DecodeString(72,2971,50);
        }

        /// <summary>
        /// Reads 60 bytes from 3021 (2971 + 50), ending at 3081.
        /// </summary>
        public static string CachedString73()
        {
            return CachedStrings[73] ?? DecodeString(73,3021,60);
        }

        public static string CachedString74()
        {
            return CachedStrings[74] ?? DecodeString(74,3081,6);
        }

        public static string CachedString75()
        {
            return CachedStrings[75] ?? DecodeString(75,3087,20);
        }

        /// <summary>
        /// A single byte at 3107, between slot 75 (which ends at 3107) and slot 77 (which starts at
        /// 3108).
        /// </summary>
        public static string CachedString76()
        {
            return CachedStrings[76] ?? DecodeString(76,3107,1);
        }

        public static string CachedString77()
        {
            return CachedStrings[77] ?? DecodeString(77,3108,18);
        }

        /// <summary>
        /// A single byte at 3126; slot 79 starts at 3127.
        /// </summary>
        public static string CachedString78()
        {
            return CachedStrings[78] ?? DecodeString(78,3126,1);
        }

        public static string CachedString79()
        {
            return CachedStrings[79] ?? DecodeString(79,3127,4);
        }

        public static string CachedString80()
        {
            return CachedStrings[80] ?? DecodeString(80,3131,15);
        }

        public static string CachedString81()
        {
            return CachedStrings[81] ?? DecodeString(81,3146,5);
        }

        public static string CachedString82()
        {
            return CachedStrings[82] ?? DecodeString(82,3151,11);
        }

        /// <summary>
        /// Reads 4 bytes from 3162 (3151 + 11), ending at 3166.
        /// </summary>
        public static string CachedString83()
        {
            return CachedStrings[83] ?? DecodeString(83,3162,4);
        }

        public static string CachedString84()
        {
            return CachedStrings[84] ?? DecodeString(84,3166,11);
        }

        public static string CachedString85()
        {
            return CachedStrings[85] ?? DecodeString(85,3177,6);
        }

        /// <summary>
        /// Reads 14 bytes from 3183, ending at 3197.
        /// </summary>
        public static string CachedString86()
        {
            return CachedStrings[86] ?? DecodeString(86,3183,14);
        }

        public static string CachedString87()
        {
            return CachedStrings[87] ?? DecodeString(87,3197,4);
        }

        public static string CachedString88()
        {
            return CachedStrings[88] ?? DecodeString(88,3201,18);
        }

        public static string CachedString89()
        {
            return CachedStrings[89] ?? DecodeString(89,3219,17);
        }

        /// <summary>
        /// Reads 23 bytes from 3236 (3219 + 17), ending at 3259.
        /// </summary>
        public static string CachedString90()
        {
            return CachedStrings[90] ?? DecodeString(90,3236,23);
        }

        public static string CachedString91()
        {
            return CachedStrings[91] ?? DecodeString(91,3259,15);
        }

        public static string CachedString92()
        {
            return CachedStrings[92] ?? DecodeString(92,3274,4);
        }

        public static string CachedString93()
        {
            return CachedStrings[93] ?? DecodeString(93,3278,13);
        }

        public static string CachedString94()
        {
            return CachedStrings[94] ?? DecodeString(94,3291,8);
        }

        public static string CachedString95()
        {
            return CachedStrings[95] ?? DecodeString(95,3299,17);
        }

        /// <summary>
        /// Reads 48 bytes from 3316 (3299 + 17), ending at 3364.
        /// </summary>
        public static string CachedString96()
        {
            return CachedStrings[96] ?? DecodeString(96,3316,48);
        }

        public static string CachedString97()
        {
            return CachedStrings[97] ?? DecodeString(97,3364,6);
        }

        public static string CachedString98()
        {
            return CachedStrings[98] ?? DecodeString(98,3370,16);
        }

        public static string CachedString99()
        {
            return CachedStrings[99] ?? DecodeString(99,3386,14);
        }

        public static string CachedString100()
        {
            return CachedStrings[100] ?? DecodeString(100,3400,6);
        }

        /// <summary>
        /// Reads 16 bytes from 3406, so slot 102 starts at 3422.
        /// </summary>
        public static string CachedString101()
        {
            return CachedStrings[101] ?? DecodeString(101,3406,16);
        }

        public static string CachedString102()
        {
            return CachedStrings[102] ?? DecodeString(102,3422,4);
        }

        public static string CachedString103()
        {
            return CachedStrings[103] ?? DecodeString(103,3426,9);
        }

        public static string CachedString104()
        {
            return CachedStrings[104] ?? DecodeString(104,3435,3);
        }

        /// <summary>
        /// Two bytes at 3438; 3438 + 2 = 3440 is slot 106's offset.
        /// </summary>
        public static string CachedString105()
        {
            return CachedStrings[105] ?? DecodeString(105,3438,2);
        }

        public static string CachedString106()
        {
            return CachedStrings[106] ?? DecodeString(106,3440,14);
        }

        public static string CachedString107()
        {
            return CachedStrings[107] ?? DecodeString(107,3454,14);
        }

        /// <summary>
        /// Reads 12 bytes from 3468 (3454 + 14), ending at 3480.
        /// </summary>
        public static string CachedString108()
        {
            return CachedStrings[108] ?? DecodeString(108,3468,12);
        }

        public static string CachedString109()
        {
            return CachedStrings[109] ?? DecodeString(109,3480,19);
        }

        /// <summary>
        /// Reads 58 bytes from 3499 (3480 + 19) up to 3557.
        /// </summary>
        public static string CachedString110()
        {
            return CachedStrings[110] ?? DecodeString(110,3499,58);
        }

        public static string CachedString111()
        {
            return CachedStrings[111] ?? DecodeString(111,3557,19);
        }

        public static string CachedString112()
        {
            return CachedStrings[112] ?? DecodeString(112,3576,42);
        }

        public static string CachedString113()
        {
            return CachedStrings[113] ?? DecodeString(113,3618,15);
        }

        public static string CachedString114()
        {
            return CachedStrings[114] ?? DecodeString(114,3633,17);
        }

        /// <summary>
        /// A single byte at 3650, so slot 116 starts at 3651.
        /// </summary>
        public static string CachedString115()
        {
            return CachedStrings[115] ?? DecodeString(115,3650,1);
        }

        public static string CachedString116()
        {
            return CachedStrings[116] ?? DecodeString(116,3651,30);
        }

        /// <summary>
        /// Reads 71 bytes from 3681 (3651 + 30), ending at 3752.
        /// </summary>
        public static string CachedString117()
        {
            return CachedStrings[117] ?? DecodeString(117,3681,71);
        }

        public static string CachedString118()
        {
            return CachedStrings[118] ?? DecodeString(118,3752,74);
        }

        /// <summary>
        /// Reads 189 bytes from 3826 (3752 + 74), ending at 4015.
        /// </summary>
        public static string CachedString119()
        {
            return CachedStrings[119] ?? DecodeString(119,3826,189);
        }

        /// <summary>
        /// Reads 277 bytes from 4015, reaching 4292.
        /// </summary>
        public static string CachedString120()
        {
            return CachedStrings[120] ?? DecodeString(120,4015,277);
        }

        public static string CachedString121()
        {
            return CachedStrings[121] ?? DecodeString(121,4292,57);
        }

        public static string CachedString122()
        {
            return CachedStrings[122] ?? DecodeString(122,4349,135);
        }

        public static string CachedString123()
        {
            return CachedStrings[123] ?? DecodeString(123,4484,69);
        }

        /// <summary>
        /// Reads 9 bytes from 4553 (4484 + 69), ending at 4562.
        /// </summary>
        public static string CachedString124()
        {
            return CachedStrings[124] ?? DecodeString(124,4553,9);
        }

        public static string CachedString125()
        {
            return CachedStrings[125] ?? DecodeString(125,4562,19);
        }

        /// <summary>
        /// Slots 126 and 127 take two bytes each, at 4581 and 4583, so slot 128 begins at 4585.
        /// </summary>
        public static string CachedString126()
        {
            return CachedStrings[126] ?? DecodeString(126,4581,2);
        }

        public static string CachedString127()
        {
            return CachedStrings[127] ?? DecodeString(127,4583,2);
        }

        public static string CachedString128()
        {
            return CachedStrings[128] ?? DecodeString(128,4585,31);
        }

        public static string CachedString129()
        {
            return CachedStrings[129] ?? DecodeString(129,4616,29);
        }

        public static string CachedString130()
        {
            return CachedStrings[130] ?? DecodeString(130,4645,10);
        }

        public static string CachedString131()
        {
            return CachedStrings[131] ?? DecodeString(131,4655,28);
        }

        public static string CachedString132()
        {
            return CachedStrings[132] ?? DecodeString(132,4683,4);
        }

        /// <summary>
        /// Reads 136 bytes from 4687, ending at 4823; slot 136 also spans 136 bytes, starting at
        /// 4902.
        /// </summary>
        public static string CachedString133()
        {
            return CachedStrings[133] ?? DecodeString(133,4687,136);
        }

        public static string CachedString134()
        {
            return CachedStrings[134] ?? DecodeString(134,4823,39);
        }

        public static string CachedString135()
        {
            return CachedStrings[135] ?? DecodeString(135,4862,40);
        }

        /// <summary>
        /// Reads 136 bytes from 4902 (4862 + 40), ending at 5038.
        /// </summary>
        public static string CachedString136()
        {
            return CachedStrings[136] ?? DecodeString(136,4902,136);
        }

        public static string CachedString137()
        {
            return CachedStrings[137] ?? DecodeString(137,5038,7);
        }

        /// <summary>
        /// Reads 112 bytes from 5045 (5038 + 7), ending at 5157.
        /// </summary>
        public static string CachedString138()
        {
            return CachedStrings[138] ?? DecodeString(138,5045,112);
        }

        public static string CachedString139()
        {
            return CachedStrings[139] ?? DecodeString(139,5157,115);
        }

        public static string CachedString140()
        {
            return CachedStrings[140] ?? DecodeString(140,5272,118);
        }

        public static string CachedString141()
        {
            return CachedStrings[141] ?? DecodeString(141,5390,89);
        }

        public static string CachedString142()
        {
            return CachedStrings[142] ?? DecodeString(142,5479,69);
        }

        public static string CachedString143()
        {
            return CachedStrings[143] ?? DecodeString(143,5548,14);
        }

        /// <summary>
        /// Reads 20 bytes from 5562 (5548 + 14), ending at 5582.
        /// </summary>
        public static string CachedString144()
        {
            return CachedStrings[144] ?? DecodeString(144,5562,20);
        }

        public static string CachedString145()
        {
            return CachedStrings[145] ?? DecodeString(145,5582,4);
        }

        public static string CachedString146()
        {
            return CachedStrings[146] ?? DecodeString(146,5586,16);
        }

        public static string CachedString147()
        {
            return CachedStrings[147] ?? DecodeString(147,5602,126);
        }

        public static string CachedString148()
        {
            return CachedStrings[148] ?? DecodeString(148,5728,41);
        }

        /// <summary>
        /// Reads 321 bytes from 5769, ending at 6090.
        /// </summary>
        public static string CachedString149()
        {
            return CachedStrings[149] ?? DecodeString(149,5769,321);
        }

        public static string CachedString150()
        {
            return CachedStrings[150] ?? DecodeString(150,6090,4);
        }

        public static string CachedString151()
        {
            return CachedStrings[151] ?? DecodeString(151,6094,5);
        }

        /// <summary>
        /// Reads 78 bytes from 6099 (6094 + 5), ending at 6177.
        /// </summary>
        public static string CachedString152()
        {
            return CachedStrings[152] ?? DecodeString(152,6099,78);
        }

        public static string CachedString153()
        {
            return CachedStrings[153] ?? DecodeString(153,6177,33);
        }

        public static string CachedString154()
        {
            return CachedStrings[154] ?? DecodeString(154,6210,30);
        }

        public static string CachedString155()
        {
            return CachedStrings[155] ?? DecodeString(155,6240,18);
        }

        /// <summary>
        /// Reads 23 bytes from 6258, so slot 157 starts at 6281.
        /// </summary>
        public static string CachedString156()
        {
            return CachedStrings[156] ?? DecodeString(156,6258,23);
        }

        public static string CachedString157()
        {
            return CachedStrings[157] ?? DecodeString(157,6281,73);
        }

        public static string CachedString158()
        {
            return CachedStrings[158] ?? DecodeString(158,6354,11);
        }

        public static string CachedString159()
        {
            return CachedStrings[159] ?? DecodeString(159,6365,42);
        }

        public static string CachedString160()
        {
            return CachedStrings[160] ?? DecodeString(160,6407,22);
        }

        public static string CachedString161()
        {
            return CachedStrings[161] ?? DecodeString(161,6429,13);
        }

        public static string CachedString162()
        {
            return CachedStrings[162] ?? DecodeString(162,6442,46);
        }

        /// <summary>
        /// Slots 163 through 168 are six consecutive 4-byte spans covering 6488 to 6512; slot 169
        /// then takes 5 bytes from 6512.
        /// </summary>
        public static string CachedString163()
        {
            return CachedStrings[163] ?? DecodeString(163,6488,4);
        }

        public static string CachedString164()
        {
            return CachedStrings[164] ?? DecodeString(164,6492,4);
        }

        public static string CachedString165()
        {
            return CachedStrings[165] ?? DecodeString(165,6496,4);
        }

        public static string CachedString166()
        {
            return CachedStrings[166] ?? DecodeString(166,6500,4);
        }

        public static string CachedString167()
        {
            return CachedStrings[167] ?? DecodeString(167,6504,4);
        }

        public static string CachedString168()
        {
            return CachedStrings[168] ?? DecodeString(168,6508,4);
        }

        public static string CachedString169()
        {
            return CachedStrings[169] ?? DecodeString(169,6512,5);
        }

        public static string CachedString170()
        {
            return CachedStrings[170] ?? DecodeString(170,6517,4);
        }

        public static string CachedString171()
        {
            return CachedStrings[171] ?? DecodeString(171,6521,15);
        }

        /// <summary>
        /// One byte at 6536, between slot 171 (which ends at 6536) and slot 173 (which starts at
        /// 6537).
        /// </summary>
        public static string CachedString172()
        {
            return CachedStrings[172] ?? DecodeString(172,6536,1);
        }

        public static string CachedString173()
        {
            return CachedStrings[173] ?? DecodeString(173,6537,45);
        }

        public static string CachedString174()
        {
            return CachedStrings[174] ?? DecodeString(174,6582,8);
        }

        public static string CachedString175()
        {
            return CachedStrings[175] ?? DecodeString(175,6590,73);
        }

        public static string CachedString176()
        {
            return CachedStrings[176] ?? DecodeString(176,6663,32);
        }

        public static string CachedString177()
        {
            return CachedStrings[177] ?? DecodeString(177,6695,61);
        }

        /// <summary>
        /// Reads 156 bytes from 6756 (6695 + 61), ending at 6912.
        /// </summary>
        public static string CachedString178()
        {
            return CachedStrings[178] ?? DecodeString(178,6756,156);
        }

        /// <summary>
        /// Reads 250 bytes from 6912, ending at 7162.
        /// </summary>
        public static string CachedString179()
        {
            return CachedStrings[179] ?? DecodeString(179,6912,250);
        }

        public static string CachedString180()
        {
            return CachedStrings[180] ?? DecodeString(180,7162,142);
        }

        public static string CachedString181()
        {
            return CachedStrings[181] ?? DecodeString(181,7304,19);
        }

        public static string CachedString182()
        {
            return CachedStrings[182] ?? DecodeString(182,7323,2);
        }

        /// <summary>
        /// Reads 173 bytes from 7325 (7323 + 2), ending at 7498.
        /// </summary>
        public static string CachedString183()
        {
            return CachedStrings[183] ?? DecodeString(183,7325,173);
        }

        public static string CachedString184()
        {
            return CachedStrings[184] ?? DecodeString(184,7498,64);
        }

        /// <summary>
        /// Reads 156 bytes from 7562 (7498 + 64), the same length as slot 178, ending at 7718.
        /// </summary>
        public static string CachedString185()
        {
            return CachedStrings[185] ?? DecodeString(185,7562,156);
        }

        public static string CachedString186()
        {
            return CachedStrings[186] ?? DecodeString(186,7718,42);
        }

        /// <summary>
        /// Reads 181 bytes from 7760, ending at 7941.
        /// </summary>
        public static string CachedString187()
        {
            return CachedStrings[187] ?? DecodeString(187,7760,181);
        }

        public static string CachedString188()
        {
            return CachedStrings[188] ?? DecodeString(188,7941,75);
        }

        public static string CachedString189()
        {
            return CachedStrings[189] ?? DecodeString(189,8016,37);
        }

        public static string CachedString190()
        {
            return CachedStrings[190] ?? DecodeString(190,8053,96);
        }

        /// <summary>
        /// Reads 107 bytes from 8149, ending at 8256.
        /// </summary>
        public static string CachedString191()
        {
            return CachedStrings[191] ?? DecodeString(191,8149,107);
        }

        public static string CachedString192()
        {
            return CachedStrings[192] ?? DecodeString(192,8256,10);
        }

        public static string CachedString193()
        {
            return CachedStrings[193] ?? DecodeString(193,8266,29);
        }

        /// <summary>
        /// Reads 45 bytes from 8295 (8266 + 29), ending at 8340.
        /// </summary>
        public static string CachedString194()
        {
            return CachedStrings[194] ?? DecodeString(194,8295,45);
        }

        public static string CachedString195()
        {
            return CachedStrings[195] ?? DecodeString(195,8340,16);
        }

        public static string CachedString196()
        {
            return CachedStrings[196] ?? DecodeString(196,8356,26);
        }

        public static string CachedString197()
        {
            return CachedStrings[197] ?? DecodeString(197,8382,6);
        }

        public static string CachedString198()
        {
            return CachedStrings[198] ?? DecodeString(198,8388,13);
        }

        public static string CachedString199()
        {
            return CachedStrings[199] ?? DecodeString(199,8401,7);
        }

        public static string CachedString200()
        {
            return CachedStrings[200] ?? DecodeString(200,8408,9);
        }

        public static string CachedString201()
        {
            return CachedStrings[201] ?? DecodeString(201,8417,5);
        }

        /// <summary>
        /// Three bytes at 8422. These may decode to fewer than three characters if the bytes form a
        /// multi-byte UTF-8 sequence.
        /// </summary>
        public static string CachedString202()
        {
            return CachedStrings[202] ?? DecodeString(202,8422,3);
        }

        public static string CachedString203()
        {
            return CachedStrings[203] ?? DecodeString(203,8425,11);
        }

        public static string CachedString204()
        {
            return CachedStrings[204] ?? DecodeString(204,8436,12);
        }

        public static string CachedString205()
        {
            return CachedStrings[205] ?? DecodeString(205,8448,3);
        }

        /// <summary>
        /// Reads 14 bytes from 8451 (8448 + 3), ending at 8465.
        /// </summary>
        public static string CachedString206()
        {
            return CachedStrings[206] ?? DecodeString(206,8451,14);
        }

        public static string CachedString207()
        {
            return CachedStrings[207] ?? DecodeString(207,8465,20);
        }

        public static string CachedString208()
        {
            return CachedStrings[208] ?? DecodeString(208,8485,6);
        }

        public static string CachedString209()
        {
            return CachedStrings[209] ?? DecodeString(209,8491,18);
        }

        public static string CachedString210()
        {
            return CachedStrings[210] ?? DecodeString(210,8509,26);
        }

        /// <summary>
        /// A single byte at 8535, with slot 212 following at 8536.
        /// </summary>
        public static string CachedString211()
        {
            return CachedStrings[211] ?? DecodeString(211,8535,1);
        }

        public static string CachedString212()
        {
            return CachedStrings[212] ?? DecodeString(212,8536,6);
        }

        public static string CachedString213()
        {
            return CachedStrings[213] ?? DecodeString(213,8542,5);
        }

        public static string CachedString214()
        {
            return CachedStrings[214] ?? DecodeString(214,8547,19);
        }

        public static string CachedString215()
        {
            return CachedStrings[215] ?? DecodeString(215,8566,17);
        }

        public static string CachedString216()
        {
            return CachedStrings[216] ?? DecodeString(216,8583,10);
        }

        public static string CachedString217()
        {
            return CachedStrings[217] ?? DecodeString(217,8593,25);
        }

        /// <summary>
        /// Two bytes at 8618 (8593 + 25); slot 219 starts at 8620.
        /// </summary>
        public static string CachedString218()
        {
            return CachedStrings[218] ?? DecodeString(218,8618,2);
        }

        public static string CachedString219()
        {
            return CachedStrings[219] ?? DecodeString(219,8620,20);
        }

        public static string CachedString220()
        {
            return CachedStrings[220] ?? DecodeString(220,8640,34);
        }

        public static string CachedString221()
        {
            return CachedStrings[221] ?? DecodeString(221,8674,2);
        }

        public static string CachedString222()
        {
            return CachedStrings[222] ?? DecodeString(222,8676,11);
        }

        public static string CachedString223()
        {
            return CachedStrings[223] ?? DecodeString(223,8687,34);
        }

        /// <summary>
        /// Slots 224, 225 and 226 take 1, 2 and 2 bytes from 8721, so slot 227 starts at 8726.
        /// </summary>
        public static string CachedString224()
        {
            return CachedStrings[224] ?? DecodeString(224,8721,1);
        }

        public static string CachedString225()
        {
            return CachedStrings[225] ?? DecodeString(225,8722,2);
        }

        public static string CachedString226()
        {
            return CachedStrings[226] ?? DecodeString(226,8724,2);
        }

        public static string CachedString227()
        {
            return CachedStrings[227] ?? DecodeString(227,8726,3);
        }

        public static string CachedString228()
        {
            return CachedStrings[228] ?? DecodeString(228,8729,18);
        }

        public static string CachedString229()
        {
            return CachedStrings[229] ?? DecodeString(229,8747,25);
        }

        /// <summary>
        /// Reads 48 bytes from 8772 (8747 + 25), ending at 8820.
        /// </summary>
        public static string CachedString230()
        {
            return CachedStrings[230] ?? DecodeString(230,8772,48);
        }

        public static string CachedString231()
        {
            return CachedStrings[231] ?? DecodeString(231,8820,6);
        }

        public static string CachedString232()
        {
            return CachedStrings[232] ?? DecodeString(232,8826,7);
        }

        public static string CachedString233()
        {
            return CachedStrings[233] ?? DecodeString(233,8833,27);
        }

        public static string CachedString234()
        {
            return CachedStrings[234] ?? DecodeString(234,8860,20);
        }

        /// <summary>
        /// Reads 87 bytes from 8880, ending at 8967.
        /// </summary>
        public static string CachedString235()
        {
            return CachedStrings[235] ?? DecodeString(235,8880,87);
        }

        public static string CachedString236()
        {
            return CachedStrings[236] ?? DecodeString(236,8967,2);
        }

        public static string CachedString237()
        {
            return CachedStrings[237] ?? DecodeString(237,8969,4);
        }

        public static string CachedString238()
        {
            return CachedStrings[238] ?? DecodeString(238,8973,3);
        }

        public static string CachedString239()
        {
            return CachedStrings[239] ?? DecodeString(239,8976,22);
        }

        public static string CachedString240()
        {
            return CachedStrings[240] ?? DecodeString(240,8998,20);
        }

        public static string CachedString241()
        {
            return CachedStrings[241] ?? DecodeString(241,9018,41);
        }

        /// <summary>
        /// Reads 50 bytes from 9059, ending at 9109.
        /// </summary>
        public static string CachedString242()
        {
            return CachedStrings[242] ?? DecodeString(242,9059,50);
        }

        public static string CachedString243()
        {
            return CachedStrings[243] ?? DecodeString(243,9109,32);
        }

        public static string CachedString244()
        {
            return CachedStrings[244] ?? DecodeString(244,9141,9);
        }

        public static string CachedString245()
        {
            return CachedStrings[245] ?? DecodeString(245,9150,33);
        }

        /// <summary>
        /// Reads 30 bytes from 9183 (9150 + 33), ending at 9213.
        /// </summary>
        public static string CachedString246()
        {
            return CachedStrings[246] ?? DecodeString(246,9183,30);
        }

        public static string CachedString247()
        {
            return CachedStrings[247] ?? DecodeString(247,9213,9);
        }

        public static string CachedString248()
        {
            return CachedStrings[248] ?? DecodeString(248,9222,41);
        }

        public static string CachedString249()
        {
            return CachedStrings[249] ?? DecodeString(249,9263,21);
        }

        public static string CachedString250()
        {
            return CachedStrings[250] ?? DecodeString(250,9284,6);
        }

        public static string CachedString251()
        {
            return CachedStrings[251] ?? DecodeString(251,9290,2);
        }

        /// <summary>
        /// A single byte at 9292 (9290 + 2).
        /// </summary>
        public static string CachedString252()
        {
            return CachedStrings[252] ?? DecodeString(252,9292,1);
        }

        public static string CachedString253()
        {
            return CachedStrings[253] ?? DecodeString(253,9293,15);
        }

        public static string CachedString254()
        {
            return CachedStrings[254] ?? DecodeString(254,9308,5);
        }

        /// <summary>
        /// A single byte at 9313, after slot 254's 5 bytes from 9308.
        /// </summary>
        public static string CachedString255()
        {
            return CachedStrings[255] ?? DecodeString(255,9313,1);
        }

        public static string CachedString256()
        {
            return CachedStrings[256] ?? DecodeString(256,9314,30);
        }

        public static string CachedString257()
        {
            return CachedStrings[257] ?? DecodeString(257,9344,2);
        }

        public static string CachedString258()
        {
            return CachedStrings[258] ?? DecodeString(258,9346,10);
        }

        public static string CachedString259()
        {
            return CachedStrings[259] ?? DecodeString(259,9356,19);
        }

        /// <summary>
        /// Reads 15 bytes from 9375 (9356 + 19), ending at 9390.
        /// </summary>
        public static string CachedString260()
        {
            return CachedStrings[260] ?? DecodeString(260,9375,15);
        }

        public static string CachedString261()
        {
            return CachedStrings[261] ?? DecodeString(261,9390,4);
        }

        public static string CachedString262()
        {
            return CachedStrings[262] ?? DecodeString(262,9394,4);
        }

        /// <summary>
        /// Reads 42 bytes from 9398 (9394 + 4), ending at 9440.
        /// </summary>
        public static string CachedString263()
        {
            return CachedStrings[263] ?? DecodeString(263,9398,42);
        }

        public static string CachedString264()
        {
            return CachedStrings[264] ?? DecodeString(264,9440,13);
        }

        public static string CachedString265()
        {
            return CachedStrings[265] ?? DecodeString(265,9453,13);
        }

        public static string CachedString266()
        {
            return CachedStrings[266] ?? DecodeString(266,9466,11);
        }

        /// <summary>
        /// Reads 24 bytes from 9477 (9466 + 11), ending at 9501.
        /// </summary>
        public static string CachedString267()
        {
            return CachedStrings[267] ?? DecodeString(267,9477,24);
        }

        public static string CachedString268()
        {
            return CachedStrings[268] ?? DecodeString(268,9501,19);
        }

        public static string CachedString269()
        {
            return CachedStrings[269] ?? DecodeString(269,9520,7);
        }

        public static string CachedString270()
        {
            return CachedStrings[270] ?? DecodeString(270,9527,53);
        }

        /// <summary>
        /// Slots 271, 272 and 273 each take 19 bytes, at 9580, 9599 and 9618, ending at 9637.
        /// </summary>
        public static string CachedString271()
        {
            return CachedStrings[271] ?? DecodeString(271,9580,19);
        }

        public static string CachedString272()
        {
            return CachedStrings[272] ?? DecodeString(272,9599,19);
        }

        public static string CachedString273()
        {
            return CachedStrings[273] ?? DecodeString(273,9618,19);
        }

        public static string CachedString274()
        {
            return CachedStrings[274] ?? DecodeString(274,9637,9);
        }

        public static string CachedString275()
        {
            return CachedStrings[275] ?? DecodeString(275,9646,16);
        }

        public static string CachedString276()
        {
            return CachedStrings[276] ?? DecodeString(276,9662,34);
        }

        public static string CachedString277()
        {
            return CachedStrings[277] ?? DecodeString(277,9696,38);
        }

        /// <summary>
        /// Reads 416 bytes from 9734, ending at 10150.
        /// </summary>
        public static string CachedString278()
        {
            return CachedStrings[278] ?? DecodeString(278,9734,416);
        }

        public static string CachedString279()
        {
            return CachedStrings[279] ?? DecodeString(279,10150,42);
        }

        public static string CachedString280()
        {
            return CachedStrings[280] ?? DecodeString(280,10192,12);
        }

        public static string CachedString281()
        {
            return CachedStrings[281] ?? DecodeString(281,10204,23);
        }

        public static string CachedString282()
        {
            return CachedStrings[282] ?? DecodeString(282,10227,12);
        }

        public static string CachedString283()
        {
            return CachedStrings[283] ?? DecodeString(283,10239,17);
        }

        /// <summary>
        /// Reads 21 bytes from 10256 (10239 + 17), ending at 10277.
        /// </summary>
        public static string CachedString284()
        {
            return CachedStrings[284] ?? DecodeString(284,10256,21);
        }

        public static string CachedString285()
        {
            return CachedStrings[285] ?? DecodeString(285,10277,17);
        }

        public static string CachedString286()
        {
            return CachedStrings[286] ?? DecodeString(286,10294,32);
        }

        public static string CachedString287()
        {
            return CachedStrings[287] ?? DecodeString(287,10326,54);
        }

        public static string CachedString288()
        {
            return CachedStrings[288] ?? DecodeString(288,10380,3);
        }

        /// <summary>
        /// A single byte at 10383, after slot 288's 3 bytes from 10380.
        /// </summary>
        public static string CachedString289()
        {
            return CachedStrings[289] ?? DecodeString(289,10383,1);
        }

        public static string CachedString290()
        {
            return CachedStrings[290] ?? DecodeString(290,10384,24);
        }

        public static string CachedString291()
        {
            return CachedStrings[291] ?? DecodeString(291,10408,28);
        }

        public static string CachedString292()
        {
            return CachedStrings[292] ?? DecodeString(292,10436,12);
        }

        public static string CachedString293()
        {
            return CachedStrings[293] ?? DecodeString(293,10448,4);
        }

        /// <summary>
        /// Reads 5 bytes from 10452, between two 4-byte spans at 10448 and 10457.
        /// </summary>
        public static string CachedString294()
        {
            return CachedStrings[294] ?? DecodeString(294,10452,5);
        }

        public static string CachedString295()
        {
            return CachedStrings[295] ?? DecodeString(295,10457,4);
        }

        public static string CachedString296()
        {
            return CachedStrings[296] ?? DecodeString(296,10461,13);
        }

        public static string CachedString297()
        {
            return CachedStrings[297] ?? DecodeString(297,10474,4);
        }

        /// <summary>
        /// Reads 54 bytes from 10478, ending at 10532.
        /// </summary>
        public static string CachedString298()
        {
            return CachedStrings[298] ?? DecodeString(298,10478,54);
        }

        public static string CachedString299()
        {
            return CachedStrings[299] ?? DecodeString(299,10532,16);
        }

        public static string CachedString300()
        {
            return CachedStrings[300] ?? DecodeString(300,10548,8);
        }

        public static string CachedString301()
        {
            return CachedStrings[301] ?? DecodeString(301,10556,58);
        }

        public static string CachedString302()
        {
            return CachedStrings[302] ?? DecodeString(302,10614,23);
        }

        public static string CachedString303()
        {
            return CachedStrings[303] ?? DecodeString(303,10637,17);
        }

        /// <summary>
        /// Reads 60 bytes from 10654 (10637 + 17), ending at 10714.
        /// </summary>
        public static string CachedString304()
        {
            return CachedStrings[304] ?? DecodeString(304,10654,60);
        }

        public static string CachedString305()
        {
            return CachedStrings[305] ?? DecodeString(305,10714,19);
        }

        public static string CachedString306()
        {
            return CachedStrings[306] ?? DecodeString(306,10733,44);
        }

        public static string CachedString307()
        {
            return CachedStrings[307] ?? DecodeString(307,10777,42);
        }

        /// <summary>
        /// Reads 57 bytes from 10819 (10777 + 42), ending at 10876.
        /// </summary>
        public static string CachedString308()
        {
            return CachedStrings[308] ?? DecodeString(308,10819,57);
        }

        public static string CachedString309()
        {
            return CachedStrings[309] ?? DecodeString(309,10876,22);
        }

        public static string CachedString310()
        {
            return CachedStrings[310] ?? DecodeString(310,10898,73);
        }

        /// <summary>
        /// Reads 141 bytes from 10971, ending at 11112.
        /// </summary>
        public static string CachedString311()
        {
            return CachedStrings[311] ?? DecodeString(311,10971,141);
        }

        public static string CachedString312()
        {
            return CachedStrings[312] ?? DecodeString(312,11112,36);
        }

        public static string CachedString313()
        {
            return CachedStrings[313] ?? DecodeString(313,11148,4);
        }

        public static string CachedString314()
        {
            return CachedStrings[314] ?? DecodeString(314,11152,3);
        }

        public static string CachedString315()
        {
            return CachedStrings[315] ?? DecodeString(315,11155,62);
        }

        /// <summary>
        /// Reads 90 bytes from 11217 (11155 + 62), ending at 11307.
        /// </summary>
        public static string CachedString316()
        {
            return CachedStrings[316] ?? DecodeString(316,11217,90);
        }

        /// <summary>
        /// Reads 474 bytes from 11307 to 11781, the second-longest span in the table.
        /// </summary>
        public static string CachedString317()
        {
            return CachedStrings[317] ?? DecodeString(317,11307,474);
        }

        public static string CachedString318()
        {
            return CachedStrings[318] ?? DecodeString(318,11781,63);
        }

        public static string CachedString319()
        {
            return CachedStrings[319] ?? DecodeString(319,11844,14);
        }

        /// <summary>
        /// Reads 141 bytes from 11858 (11844 + 14), ending at 11999.
        /// </summary>
        public static string CachedString320()
        {
            return CachedStrings[320] ?? DecodeString(320,11858,141);
        }

        public static string CachedString321()
        {
            return CachedStrings[321] ?? DecodeString(321,11999,54);
        }

        public static string CachedString322()
        {
            return CachedStrings[322] ?? DecodeString(322,12053,11);
        }

        /// <summary>
        /// Two bytes at 12064, after slot 322's 11 bytes from 12053.
        /// </summary>
        public static string CachedString323()
        {
            return CachedStrings[323] ?? DecodeString(323,12064,2);
        }

        public static string CachedString324()
        {
            return CachedStrings[324] ?? DecodeString(324,12066,4);
        }

        public static string CachedString325()
        {
            return CachedStrings[325] ?? DecodeString(325,12070,5);
        }

        public static string CachedString326()
        {
            return CachedStrings[326] ?? DecodeString(326,12075,3);
        }

        public static string CachedString327()
        {
            return CachedStrings[327] ?? DecodeString(327,12078,7);
        }

        public static string CachedString328()
        {
            return CachedStrings[328] ?? DecodeString(328,12085,23);
        }

        public static string CachedString329()
        {
            return CachedStrings[329] ?? DecodeString(329,12108,55);
        }

        /// <summary>
        /// Reads 198 bytes from 12163, ending at 12361.
        /// </summary>
        public static string CachedString330()
        {
            return CachedStrings[330] ?? DecodeString(330,12163,198);
        }

        public static string CachedString331()
        {
            return CachedStrings[331] ?? DecodeString(331,12361,19);
        }

        public static string CachedString332()
        {
            return CachedStrings[332] ?? DecodeString(332,12380,23);
        }

        public static string CachedString333()
        {
            return CachedStrings[333] ?? DecodeString(333,12403,39);
        }

        /// <summary>
        /// Reads 98 bytes from 12442 (12403 + 39), ending at 12540.
        /// </summary>
        public static string CachedString334()
        {
            return CachedStrings[334] ?? DecodeString(334,12442,98);
        }

        public static string CachedString335()
        {
            return CachedStrings[335] ?? DecodeString(335,12540,29);
        }

        /// <summary>
        /// Reads 225 bytes from 12569, ending at 12794.
        /// </summary>
        public static string CachedString336()
        {
            return CachedStrings[336] ?? DecodeString(336,12569,225);
        }

        public static string CachedString337()
        {
            return CachedStrings[337] ?? DecodeString(337,12794,18);
        }

        public static string CachedString338()
        {
            return CachedStrings[338] ?? DecodeString(338,12812,51);
        }

        public static string CachedString339()
        {
            return CachedStrings[339] ?? DecodeString(339,12863,46);
        }

        public static string CachedString340()
        {
            return CachedStrings[340] ?? DecodeString(340,12909,43);
        }

        public static string CachedString341()
        {
            return CachedStrings[341] ?? DecodeString(341,12952,63);
        }

        public static string CachedString342()
        {
            return CachedStrings[342] ?? DecodeString(342,13015,110);
        }

        /// <summary>
        /// Reads 144 bytes from 13125 (13015 + 110), ending at 13269.
        /// </summary>
        public static string CachedString343()
        {
            return CachedStrings[343] ?? DecodeString(343,13125,144);
        }

        public static string CachedString344()
        {
            return CachedStrings[344] ?? DecodeString(344,13269,52);
        }

        public static string CachedString345()
        {
            return CachedStrings[345] ?? DecodeString(345,13321,33);
        }

        public static string CachedString346()
        {
            return CachedStrings[346] ?? DecodeString(346,13354,48);
        }

        public static string CachedString347()
        {
            return CachedStrings[347] ?? DecodeString(347,13402,19);
        }

        /// <summary>
        /// Reads 96 bytes from 13421 (13402 + 19), ending at 13517.
        /// </summary>
        public static string CachedString348()
        {
            return CachedStrings[348] ?? DecodeString(348,13421,96);
        }

        public static string CachedString349()
        {
            return CachedStrings[349] ?? DecodeString(349,13517,50);
        }

        public static string CachedString350()
        {
            return CachedStrings[350] ?? DecodeString(350,13567,24);
        }

        /// <summary>
        /// Reads 141 bytes from 13591, ending at 13732.
        /// </summary>
        public static string CachedString351()
        {
            return CachedStrings[351] ?? DecodeString(351,13591,141);
        }

        public static string CachedString352()
        {
            return CachedStrings[352] ?? DecodeString(352,13732,28);
        }

        public static string CachedString353()
        {
            return CachedStrings[353] ?? DecodeString(353,13760,8);
        }

        public static string CachedString354()
        {
            return CachedStrings[354] ?? DecodeString(354,13768,37);
        }

        public static string CachedString355()
        {
            return CachedStrings[355] ?? DecodeString(355,13805,27);
        }

        /// <summary>
        /// Reads 30 bytes from 13832 (13805 + 27), ending at 13862.
        /// </summary>
        public static string CachedString356()
        {
            return CachedStrings[356] ?? DecodeString(356,13832,30);
        }

        public static string CachedString357()
        {
            return CachedStrings[357] ?? DecodeString(357,13862,21);
        }

        public static string CachedString358()
        {
            return CachedStrings[358] ?? DecodeString(358,13883,87);
        }

        /// <summary>
        /// The longest span in the table, 617 bytes from 13970 (13883 + 87) ending at 14587. It is
        /// decoded once, and later calls return the cached string.
        /// </summary>
        public static string CachedString359()
        {
            return CachedStrings[359] ?? DecodeString(359,13970,617);
        }

        public static string CachedString360()
        {
            return CachedStrings[360] ?? DecodeString(360,14587,41);
        }

        /// <summary>
        /// Reads 102 bytes from 14628, ending at 14730.
        /// </summary>
        public static string CachedString361()
        {
            return CachedStrings[361] ?? DecodeString(361,14628,102);
        }

        public static string CachedString362()
        {
            return CachedStrings[362] ?? DecodeString(362,14730,24);
        }

        public static string CachedString363()
        {
            return CachedStrings[363] ?? DecodeString(363,14754,47);
        }

        public static string CachedString364()
        {
            return CachedStrings[364] ?? DecodeString(364,14801,44);
        }

        public static string CachedString365()
        {
            return CachedStrings[365] ?? DecodeString(365,14845,12);
        }

        /// <summary>
        /// Reads 44 bytes from 14857 (14845 + 12), ending at 14901.
        /// </summary>
        public static string CachedString366()
        {
            return CachedStrings[366] ?? DecodeString(366,14857,44);
        }

        public static string CachedString367()
        {
            return CachedStrings[367] ?? DecodeString(367,14901,68);
        }

        public static string CachedString368()
        {
            return CachedStrings[368] ?? DecodeString(368,14969,38);
        }

        public static string CachedString369()
        {
            return CachedStrings[369] ?? DecodeString(369,15007,46);
        }

        /// <summary>
        /// Reads 119 bytes from 15053, ending at 15172.
        /// </summary>
        public static string CachedString370()
        {
            return CachedStrings[370] ?? DecodeString(370,15053,119);
        }

        public static string CachedString371()
        {
            return CachedStrings[371] ?? DecodeString(371,15172,27);
        }

        public static string CachedString372()
        {
            return CachedStrings[372] ?? DecodeString(372,15199,35);
        }

        /// <summary>
        /// Reads 37 bytes from 15234, ending where the last slot starts, at 15271.
        /// </summary>
        public static string CachedString373()
        {
            return CachedStrings[373] ?? DecodeString(373,15234,37);
        }

        /// <summary>
        /// The last accessor: slot 374 reads 59 bytes from 15271 and ends at 15330, the minimum
        /// length for EncodedData. It also uses the highest slot, so CachedStrings needs at least
        /// 375 elements for this call to succeed.
        /// </summary>
        public static string CachedString374()
        {
            return CachedStrings[374] ?? DecodeString(374,15271,59);
        }
    }
}
