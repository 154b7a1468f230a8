/*
 * Each public static accessor returns one string from the shared array aqh at its own fixed slot.
 * Only when that slot holds null does it call aqi with the slot number and two more integers. The
 * slots run from 1061 to 1156 in declaration order, one per method, 96 in all. In every call, the
 * second argument equals the previous call's second argument plus its third, so the pairs lie end
 * to end from 17280 to 19098 with no gap or overlap. The methods keep no state of their own;
 * anything that persists between calls lives in aqh or aqi.
 */
using System.Runtime.InteropServices;

namespace la;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class lv
{
    /// <summary>
    /// The ?? operator evaluates aqi only when aqh[1061] is null. A non-null slot is returned as it
    /// stands, so aqi is never called for it.
    /// </summary>
    public static string Kk()
    {
        // Worked chain step: 17280 + 23 = 17303, which is exactly the second argument KL passes
        // next.
        return lv.aqh[1061] ?? lv.aqi(1061, 17280, 23);
    }

    public static string KL()
    {
        // The chain continues: 17303 + 14 = 17317, the value Kl starts from.
        return lv.aqh[1062] ?? lv.aqi(1062, 17303, 14);
    }

    public static string Kl()
    {
        return lv.aqh[1063] ?? lv.aqi(1063, 17317, 22);
    }

    public static string KM()
    {
        // Slot and second argument both advance from one method to the next, with the slot going
        // up by one each time; 17339 + 14 = 17353 feeds Km.
        return lv.aqh[1064] ?? lv.aqi(1064, 17339, 14);
    }

    public static string Km()
    {
        return lv.aqh[1065] ?? lv.aqi(1065, 17353, 15);
    }

    public static string KN()
    {
        return lv.aqh[1066] ?? lv.aqi(1066, 17368, 15);
    }

    public static string Kn()
    {
        return lv.aqh[1067] ?? lv.aqi(1067, 17383, 21);
    }

    public static string KO()
    {
        // If a third argument changes, every later second argument must shift by the same amount,
        // or the spans will overlap or leave a gap.
        return lv.aqh[1068] ?? lv.aqi(1068, 17404, 17);
    }

    public static string Ko()
    {
        return lv.aqh[1069] ?? lv.aqi(1069, 17421, 18);
    }

    public static string KP()
    {
        return lv.aqh[1070] ?? lv.aqi(1070, 17439, 22);
    }

    public static string Kp()
    {
        return lv.aqh[1071] ?? lv.aqi(1071, 17461, 20);
    }

    public static string KQ()
    {
        return lv.aqh[1072] ?? lv.aqi(1072, 17481, 24);
    }

    public static string Kq()
    {
        return lv.aqh[1073] ?? lv.aqi(1073, 17505, 24);
    }

    public static string KR()
    {
        return lv.aqh[1074] ?? lv.aqi(1074, 17529, 26);
    }

    public static string Kr()
    {
        return lv.aqh[1075] ?? lv.aqi(1075, 17555, 21);
    }

    public static string KS()
    {
        return lv.aqh[1076] ?? lv.aqi(1076, 17576, 19);
    }

    public static string Ks()
    {
        return lv.aqh[1077] ?? lv.aqi(1077, 17595, 16);
    }

    public static string KT()
    {
        return lv.aqh[1078] ?? lv.aqi(1078, 17611, 15);
    }

    public static string Kt()
    {
        // The third argument here is small (9), so the next start is close: 17626 + 9 = 17635 for
        // KU.
        return lv.aqh[1079] ?? lv.aqi(1079, 17626, 9);
    }

    public static string KU()
    {
        return lv.aqh[1080] ?? lv.aqi(1080, 17635, 15);
    }

    public static string Ku()
    {
        return lv.aqh[1081] ?? lv.aqi(1081, 17650, 17);
    }

    public static string KV()
    {
        return lv.aqh[1082] ?? lv.aqi(1082, 17667, 20);
    }

    public static string Kv()
    {
        return lv.aqh[1083] ?? lv.aqi(1083, 17687, 21);
    }

    public static string KW()
    {
        // 17708 + 10 = 17718, matching the start used by Kw.
        return lv.aqh[1084] ?? lv.aqi(1084, 17708, 10);
    }

    public static string Kw()
    {
        return lv.aqh[1085] ?? lv.aqi(1085, 17718, 17);
    }

    public static string KX()
    {
        return lv.aqh[1086] ?? lv.aqi(1086, 17735, 8);
    }

    public static string Kx()
    {
        return lv.aqh[1087] ?? lv.aqi(1087, 17743, 10);
    }

    public static string KY()
    {
        return lv.aqh[1088] ?? lv.aqi(1088, 17753, 8);
    }

    public static string Ky()
    {
        // This is the smallest third argument in the file, 3; the chain still holds with 17761 + 3
        // = 17764 for KZ.
        return lv.aqh[1089] ?? lv.aqi(1089, 17761, 3);
    }

    public static string KZ()
    {
        return lv.aqh[1090] ?? lv.aqi(1090, 17764, 12);
    }

    public static string Kz()
    {
        return lv.aqh[1091] ?? lv.aqi(1091, 17776, 10);
    }

    public static string kA()
    {
        // The slot number is 1061 plus the method's zero-based position, counted from Kk. kA sits
        // at position 31, so its slot is 1092.
        return lv.aqh[1092] ?? lv.aqi(1092, 17786, 16);
    }

    public static string ka()
    {
        return lv.aqh[1093] ?? lv.aqi(1093, 17802, 16);
    }

    public static string kB()
    {
        return lv.aqh[1094] ?? lv.aqi(1094, 17818, 11);
    }

    public static string kb()
    {
        return lv.aqh[1095] ?? lv.aqi(1095, 17829, 15);
    }

    public static string kC()
    {
        return lv.aqh[1096] ?? lv.aqi(1096, 17844, 21);
    }

    public static string kc()
    {
        return lv.aqh[1097] ?? lv.aqi(1097, 17865, 21);
    }

    public static string kD()
    {
        return lv.aqh[1098] ?? lv.aqi(1098, 17886, 26);
    }

    public static string kd()
    {
        return lv.aqh[1099] ?? lv.aqi(1099, 17912, 26);
    }

    public static string kE()
    {
        // 17938 + 28 = 17966. ke passes the same third argument, and the spans stay adjacent.
        return lv.aqh[1100] ?? lv.aqi(1100, 17938, 28);
    }

    public static string ke()
    {
        return lv.aqh[1101] ?? lv.aqi(1101, 17966, 28);
    }

    public static string kF()
    {
        return lv.aqh[1102] ?? lv.aqi(1102, 17994, 9);
    }

    public static string kf()
    {
        return lv.aqh[1103] ?? lv.aqi(1103, 18003, 19);
    }

    public static string kG()
    {
        // 18022 + 30 = 18052, which is where kg begins.
        return lv.aqh[1104] ?? lv.aqi(1104, 18022, 30);
    }

    public static string kg()
    {
        return lv.aqh[1105] ?? lv.aqi(1105, 18052, 27);
    }

    public static string kH()
    {
        return lv.aqh[1106] ?? lv.aqi(1106, 18079, 22);
    }

    public static string kh()
    {
        return lv.aqh[1107] ?? lv.aqi(1107, 18101, 19);
    }

    public static string kI()
    {
        return lv.aqh[1108] ?? lv.aqi(1108, 18120, 21);
    }

    public static string ki()
    {
        return lv.aqh[1109] ?? lv.aqi(1109, 18141, 27);
    }

    public static string kJ()
    {
        return lv.aqh[1110] ?? lv.aqi(1110, 18168, 20);
    }

    public static string kj()
    {
        return lv.aqh[1111] ?? lv.aqi(1111, 18188, 17);
    }

    public static string kK()
    {
        return lv.aqh[1112] ?? lv.aqi(1112, 18205, 23);
    }

    public static string kk()
    {
        return lv.aqh[1113] ?? lv.aqi(1113, 18228, 16);
    }

    public static string kL()
    {
        return lv.aqh[1114] ?? lv.aqi(1114, 18244, 26);
    }

    public static string kl()
    {
        return lv.aqh[1115] ?? lv.aqi(1115, 18270, 19);
    }

    public static string kM()
    {
        return lv.aqh[1116] ?? lv.aqi(1116, 18289, 24);
    }

    public static string km()
    {
        return lv.aqh[1117] ?? lv.aqi(1117, 18313, 19);
    }

    public static string kN()
    {
        return lv.aqh[1118] ?? lv.aqi(1118, 18332, 21);
    }

    public static string kn()
    {
        return lv.aqh[1119] ?? lv.aqi(1119, 18353, 25);
    }

    public static string kO()
    {
        return lv.aqh[1120] ?? lv.aqi(1120, 18378, 16);
    }

    public static string ko()
    {
        return lv.aqh[1121] ?? lv.aqi(1121, 18394, 22);
    }

    public static string kP()
    {
        return lv.aqh[1122] ?? lv.aqi(1122, 18416, 25);
    }

    public static string kp()
    {
        return lv.aqh[1123] ?? lv.aqi(1123, 18441, 19);
    }

    public static string kQ()
    {
        return lv.aqh[1124] ?? lv.aqi(1124, 18460, 27);
    }

    public static string kq()
    {
        // This is the largest third argument here, 37; 18487 + 37 = 18524 is the start kR uses.
        return lv.aqh[1125] ?? lv.aqi(1125, 18487, 37);
    }

    public static string kR()
    {
        return lv.aqh[1126] ?? lv.aqi(1126, 18524, 18);
    }

    public static string kr()
    {
        return lv.aqh[1127] ?? lv.aqi(1127, 18542, 22);
    }

    public static string kS()
    {
        return lv.aqh[1128] ?? lv.aqi(1128, 18564, 24);
    }

    public static string ks()
    {
        return lv.aqh[1129] ?? lv.aqi(1129, 18588, 28);
    }

    public static string kT()
    {
        return lv.aqh[1130] ?? lv.aqi(1130, 18616, 25);
    }

    public static string kt()
    {
        return lv.aqh[1131] ?? lv.aqi(1131, 18641, 20);
    }

    public static string kU()
    {
        // 18661 + 31 = 18692, then ku adds 32 to reach 18724. These are two of the longer spans in
        // a row.
        return lv.aqh[1132] ?? lv.aqi(1132, 18661, 31);
    }

    public static string ku()
    {
        return lv.aqh[1133] ?? lv.aqi(1133, 18692, 32);
    }

    public static string kV()
    {
        return lv.aqh[1134] ?? lv.aqi(1134, 18724, 18);
    }

    public static string kv()
    {
        return lv.aqh[1135] ?? lv.aqi(1135, 18742, 27);
    }

    public static string kW()
    {
        return lv.aqh[1136] ?? lv.aqi(1136, 18769, 20);
    }

    public static string kw()
    {
        return lv.aqh[1137] ?? lv.aqi(1137, 18789, 22);
    }

    public static string kX()
    {
        return lv.aqh[1138] ?? lv.aqi(1138, 18811, 15);
    }

    public static string kx()
    {
        return lv.aqh[1139] ?? lv.aqi(1139, 18826, 27);
    }

    public static string kY()
    {
        return lv.aqh[1140] ?? lv.aqi(1140, 18853, 16);
    }

    public static string ky()
    {
        return lv.aqh[1141] ?? lv.aqi(1141, 18869, 16);
    }

    public static string kZ()
    {
        return lv.aqh[1142] ?? lv.aqi(1142, 18885, 22);
    }

    public static string kz()
    {
        // The second-largest third argument, 35, carries the chain to 18942 for LA.
        return lv.aqh[1143] ?? lv.aqi(1143, 18907, 35);
    }

    public static string LA()
    {
        return lv.aqh[1144] ?? lv.aqi(1144, 18942, 12);
    }

    public static string La()
    {
        return lv.aqh[1145] ?? lv.aqi(1145, 18954, 13);
    }

    public static string LB()
    {
        return lv.aqh[1146] ?? lv.aqi(1146, 18967, 25);
    }

    public static string Lb()
    {
        return lv.aqh[1147] ?? lv.aqi(1147, 18992, 29);
    }

    public static string LC()
    {
        // This is one of the shortest spans, 4 units: 19021 + 4 = 19025 for Lc, which adds 5 more
        // to reach 19030.
        return lv.aqh[1148] ?? lv.aqi(1148, 19021, 4);
    }

    public static string Lc()
    {
        return lv.aqh[1149] ?? lv.aqi(1149, 19025, 5);
    }

    public static string LD()
    {
        return lv.aqh[1150] ?? lv.aqi(1150, 19030, 11);
    }

    public static string Ld()
    {
        return lv.aqh[1151] ?? lv.aqi(1151, 19041, 8);
    }

    public static string LE()
    {
        return lv.aqh[1152] ?? lv.aqi(1152, 19049, 11);
    }

    public static string Le()
    {
        // 19060 + 7 = 19067, the start value LF passes.
        return lv.aqh[1153] ?? lv.aqi(1153, 19060, 7);
    }

    public static string LF()
    {
        return lv.aqh[1154] ?? lv.aqi(1154, 19067, 11);
    }

    public static string Lf()
    {
        return lv.aqh[1155] ?? lv.aqi(1155, 19078, 15);
    }

    public static string LG()
    {
        // This is the last slot, 1156. Its pair closes the run at 19093 + 5 = 19098, and no
        // accessor here starts from that value.
        return lv.aqh[1156] ?? lv.aqi(1156, 19093, 5);
    }
}
