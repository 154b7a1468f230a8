/*
 * Provides a run of parameterless static string accessors on lv, one for each slot of aqh from 710
 * through 1060, and all of them follow the same steps. An accessor reads its own slot and returns
 * it when it is not null. When the slot is null it calls aqi with the same slot number, a start
 * position and a length, and returns aqi's result. The start positions chain, so each range begins
 * where the one before it ends: the accessors cover one unbroken span from 12406 up to 17280, with
 * no gaps and no overlaps. None of the accessors writes to aqh, so whether a later call can skip
 * aqi depends on aqi alone.
 */
namespace la {
    internal partial class lv {

        /// <summary>
        /// Lowest slot and lowest start in this run. aqh[710] is tried first, and only a null there
        /// leads to aqi(710, 12406, 9). That covers positions 12406 through 12414, so the next
        /// accessor starts at 12406 + 9 = 12415.
        /// </summary>
        public static string gR() {
            var obj = aqh[710];
            // Only null counts as a miss. Any non-null value is returned as it is without calling
            // aqi, and that includes an empty string.
            if (obj == null)
                obj = aqi(710, 12406, 9);
            // The local holds either the slot value or aqi's result. It is never written back to
            // aqh here, so a slot that is still null means the next call goes to aqi again.
            return obj;
        }

        /// <summary>
        /// Slot 711 takes 16 positions from 12415, ending at 12430, and that ending is why gS
        /// starts at 12431.
        /// </summary>
        public static string gr() {
            var obj = aqh[711];
            if (obj == null)
                obj = aqi(711, 12415, 16);
            return obj;
        }

        /// <summary>
        /// Slot 712 has a 22-long range, 12431 to 12452. Adding the length to the start gives
        /// 12453, the start used by gs.
        /// </summary>
        public static string gS() {
            var obj = aqh[712];
            if (obj == null)
                obj = aqi(712, 12431, 22);
            return obj;
        }

        /// <summary>
        /// Slot 713 reads 15 positions from 12453. Any change to this length would leave a gap or
        /// an overlap with gT's start of 12468.
        /// </summary>
        public static string gs() {
            var obj = aqh[713];
            if (obj == null)
                obj = aqi(713, 12453, 15);
            return obj;
        }

        /// <summary>
        /// For slot 713 + 1 = 714 the range is 12468 through 12480, which is 13 positions.
        /// </summary>
        public static string gT() {
            var obj = aqh[714];
            if (obj == null)
                obj = aqi(714, 12468, 13);
            return obj;
        }

        /// <summary>
        /// Slot 715 covers 12481 to 12488 (8 positions), so gU continues at 12489.
        /// </summary>
        public static string gt() {
            var obj = aqh[715];
            if (obj == null)
                obj = aqi(715, 12481, 8);
            return obj;
        }

        /// <summary>
        /// Slot 716 has 15 positions from 12489, and 12489 + 15 = 12504 is where gu picks up.
        /// </summary>
        public static string gU() {
            var obj = aqh[716];
            if (obj == null)
                obj = aqi(716, 12489, 15);
            return obj;
        }

        /// <summary>
        /// Slot 717 takes a 32-position range, 12504 to 12535. Together with gW's range this gives
        /// two 32-long blocks here.
        /// </summary>
        public static string gu() {
            var obj = aqh[717];
            if (obj == null)
                obj = aqi(717, 12504, 32);
            return obj;
        }

        /// <summary>
        /// Slot 718 reads only 8 positions, 12536 to 12543, sitting between two of the longer
        /// ranges.
        /// </summary>
        public static string gV() {
            var obj = aqh[718];
            if (obj == null)
                obj = aqi(718, 12536, 8);
            return obj;
        }

        /// <summary>
        /// Slot 719 has a 60-position range, 12544 to 12603, one of the two longest in this run;
        /// only HJ's 64 is larger.
        /// </summary>
        public static string gv() {
            var obj = aqh[719];
            if (obj == null)
                obj = aqi(719, 12544, 60);
            return obj;
        }

        /// <summary>
        /// Slot 720 starts at 12544 + 60 = 12604 and covers 32 positions, through 12635.
        /// </summary>
        public static string gW() {
            var obj = aqh[720];
            if (obj == null)
                obj = aqi(720, 12604, 32);
            return obj;
        }

        /// <summary>
        /// Slot 721 takes 38 positions from 12636, ending at 12673.
        /// </summary>
        public static string gw() {
            var obj = aqh[721];
            if (obj == null)
                obj = aqi(721, 12636, 38);
            return obj;
        }

        /// <summary>
        /// Slot 722 covers 12674 to 12680 (7 positions).
        /// </summary>
        public static string gX() {
            var obj = aqh[722];
            if (obj == null)
                obj = aqi(722, 12674, 7);
            return obj;
        }

        /// <summary>
        /// gx and gY both ask for 12 positions. gx (slot 723) covers 12681 to 12692, and gY (slot
        /// 724) follows at 12693.
        /// </summary>
        public static string gx() {
            var obj = aqh[723];
            if (obj == null)
                obj = aqi(723, 12681, 12);
            return obj;
        }

        public static string gY() {
            var obj = aqh[724];
            if (obj == null)
                obj = aqi(724, 12693, 12);
            return obj;
        }

        /// <summary>
        /// Slot 725 has a two-position range, 12705 and 12706.
        /// </summary>
        public static string gy() {
            var obj = aqh[725];
            if (obj == null)
                obj = aqi(725, 12705, 2);
            return obj;
        }

        /// <summary>
        /// Slot 726 is the only range in this run with length 1: position 12707 alone. gz therefore
        /// starts at 12708.
        /// </summary>
        public static string gZ() {
            var obj = aqh[726];
            if (obj == null)
                obj = aqi(726, 12707, 1);
            return obj;
        }

        /// <summary>
        /// Slot 727 covers 21 positions, 12708 through 12728.
        /// </summary>
        public static string gz() {
            var obj = aqh[727];
            if (obj == null)
                obj = aqi(727, 12708, 21);
            return obj;
        }

        /// <summary>
        /// The accessors named with a capital H begin here at slot 728, with a 2-position range at
        /// 12729 and 12730. Names alternate upper then lower case while slot numbers rise by one
        /// each time.
        /// </summary>
        public static string HA() {
            var obj = aqh[728];
            if (obj == null)
                obj = aqi(728, 12729, 2);
            return obj;
        }

        /// <summary>
        /// Ha and HB each take 3 positions. Ha uses slot 729 at 12731 to 12733, and HB uses slot
        /// 730 at 12734 to 12736.
        /// </summary>
        public static string Ha() {
            var obj = aqh[729];
            if (obj == null)
                obj = aqi(729, 12731, 3);
            return obj;
        }

        public static string HB() {
            var obj = aqh[730];
            if (obj == null)
                obj = aqi(730, 12734, 3);
            return obj;
        }

        /// <summary>
        /// Slot 731 has 10 positions from 12737, ending at 12746.
        /// </summary>
        public static string Hb() {
            var obj = aqh[731];
            if (obj == null)
                obj = aqi(731, 12737, 10);
            return obj;
        }

        /// <summary>
        /// HC and Hc request the same length of 18. HC covers 12747 to 12764, and Hc (slot 733)
        /// covers 12765 to 12782.
        /// </summary>
        public static string HC() {
            var obj = aqh[732];
            if (obj == null)
                obj = aqi(732, 12747, 18);
            return obj;
        }

        public static string Hc() {
            var obj = aqh[733];
            if (obj == null)
                obj = aqi(733, 12765, 18);
            return obj;
        }

        /// <summary>
        /// Slot 734 covers 12783 to 12789 (7 positions).
        /// </summary>
        public static string HD() {
            var obj = aqh[734];
            if (obj == null)
                obj = aqi(734, 12783, 7);
            return obj;
        }

        public static string Hd() {
            var obj = aqh[735];
            if (obj == null)
                obj = aqi(735, 12790, 12);
            return obj;
        }

        /// <summary>
        /// Slot 736 takes 15 positions from 12802, and He then begins at 12817.
        /// </summary>
        public static string HE() {
            var obj = aqh[736];
            if (obj == null)
                obj = aqi(736, 12802, 15);
            return obj;
        }

        public static string He() {
            var obj = aqh[737];
            if (obj == null)
                obj = aqi(737, 12817, 14);
            return obj;
        }

        public static string HF() {
            var obj = aqh[738];
            if (obj == null)
                obj = aqi(738, 12831, 8);
            return obj;
        }

        /// <summary>
        /// Slot 739 covers 5 positions, 12839 to 12843.
        /// </summary>
        public static string Hf() {
            var obj = aqh[739];
            if (obj == null)
                obj = aqi(739, 12839, 5);
            return obj;
        }

        /// <summary>
        /// HG and Hg both take 36 positions back to back. Slot 740 covers 12844 to 12879, and slot
        /// 741 covers 12880 to 12915.
        /// </summary>
        public static string HG() {
            var obj = aqh[740];
            if (obj == null)
                obj = aqi(740, 12844, 36);
            return obj;
        }

        public static string Hg() {
            var obj = aqh[741];
            if (obj == null)
                obj = aqi(741, 12880, 36);
            return obj;
        }

        /// <summary>
        /// Slot 742 has a 56-position range from 12916, ending at 12971.
        /// </summary>
        public static string HH() {
            var obj = aqh[742];
            if (obj == null)
                obj = aqi(742, 12916, 56);
            return obj;
        }

        public static string Hh() {
            var obj = aqh[743];
            if (obj == null)
                obj = aqi(743, 12972, 26);
            return obj;
        }

        /// <summary>
        /// Slot 744 covers 12998 to 13011, and 12998 + 14 = 13012 gives Hi's start.
        /// </summary>
        public static string HI() {
            var obj = aqh[744];
            if (obj == null)
                obj = aqi(744, 12998, 14);
            return obj;
        }

        /// <summary>
        /// Slot 745 takes 48 positions, 13012 to 13059.
        /// </summary>
        public static string Hi() {
            var obj = aqh[745];
            if (obj == null)
                obj = aqi(745, 13012, 48);
            return obj;
        }

        /// <summary>
        /// Slot 746 has the longest range in this run, 64 positions from 13060 through 13123.
        /// </summary>
        public static string HJ() {
            var obj = aqh[746];
            if (obj == null)
                obj = aqi(746, 13060, 64);
            return obj;
        }

        /// <summary>
        /// Hj and HK each take 12 positions. Slot 747 covers 13124 to 13135, and slot 748 covers
        /// 13136 to 13147.
        /// </summary>
        public static string Hj() {
            var obj = aqh[747];
            if (obj == null)
                obj = aqi(747, 13124, 12);
            return obj;
        }

        public static string HK() {
            var obj = aqh[748];
            if (obj == null)
                obj = aqi(748, 13136, 12);
            return obj;
        }

        public static string Hk() {
            var obj = aqh[749];
            if (obj == null)
                obj = aqi(749, 13148, 9);
            return obj;
        }

        /// <summary>
        /// Slot 750 reads 2 positions, 13157 and 13158.
        /// </summary>
        public static string HL() {
            var obj = aqh[750];
            if (obj == null)
                obj = aqi(750, 13157, 2);
            return obj;
        }

        /// <summary>
        /// Slot 751 takes 24 positions from 13159, through 13182.
        /// </summary>
        public static string Hl() {
            var obj = aqh[751];
            if (obj == null)
                obj = aqi(751, 13159, 24);
            return obj;
        }

        public static string HM() {
            var obj = aqh[752];
            if (obj == null)
                obj = aqi(752, 13183, 8);
            return obj;
        }

        public static string Hm() {
            var obj = aqh[753];
            if (obj == null)
                obj = aqi(753, 13191, 18);
            return obj;
        }

        public static string HN() {
            var obj = aqh[754];
            if (obj == null)
                obj = aqi(754, 13209, 9);
            return obj;
        }

        /// <summary>
        /// Slot 755 covers 25 positions, 13218 to 13242.
        /// </summary>
        public static string Hn() {
            var obj = aqh[755];
            if (obj == null)
                obj = aqi(755, 13218, 25);
            return obj;
        }

        public static string HO() {
            var obj = aqh[756];
            if (obj == null)
                obj = aqi(756, 13243, 14);
            return obj;
        }

        public static string Ho() {
            var obj = aqh[757];
            if (obj == null)
                obj = aqi(757, 13257, 19);
            return obj;
        }

        /// <summary>
        /// Slot 758 takes 10 positions from 13276, ending at 13285, so Hp starts at 13286.
        /// </summary>
        public static string HP() {
            var obj = aqh[758];
            if (obj == null)
                obj = aqi(758, 13276, 10);
            return obj;
        }

        public static string Hp() {
            var obj = aqh[759];
            if (obj == null)
                obj = aqi(759, 13286, 13);
            return obj;
        }

        public static string HQ() {
            var obj = aqh[760];
            if (obj == null)
                obj = aqi(760, 13299, 14);
            return obj;
        }

        /// <summary>
        /// Slot 761 covers 20 positions, 13313 to 13332.
        /// </summary>
        public static string Hq() {
            var obj = aqh[761];
            if (obj == null)
                obj = aqi(761, 13313, 20);
            return obj;
        }

        public static string HR() {
            var obj = aqh[762];
            if (obj == null)
                obj = aqi(762, 13333, 16);
            return obj;
        }

        public static string Hr() {
            var obj = aqh[763];
            if (obj == null)
                obj = aqi(763, 13349, 11);
            return obj;
        }

        /// <summary>
        /// Slot 764 takes 21 positions from 13360, and 13360 + 21 = 13381 is Hs's start.
        /// </summary>
        public static string HS() {
            var obj = aqh[764];
            if (obj == null)
                obj = aqi(764, 13360, 21);
            return obj;
        }

        public static string Hs() {
            var obj = aqh[765];
            if (obj == null)
                obj = aqi(765, 13381, 16);
            return obj;
        }

        public static string HT() {
            var obj = aqh[766];
            if (obj == null)
                obj = aqi(766, 13397, 19);
            return obj;
        }

        public static string Ht() {
            var obj = aqh[767];
            if (obj == null)
                obj = aqi(767, 13416, 16);
            return obj;
        }

        /// <summary>
        /// Slot 768 covers 13432 to 13444 (13 positions).
        /// </summary>
        public static string HU() {
            var obj = aqh[768];
            if (obj == null)
                obj = aqi(768, 13432, 13);
            return obj;
        }

        public static string Hu() {
            var obj = aqh[769];
            if (obj == null)
                obj = aqi(769, 13445, 17);
            return obj;
        }

        public static string HV() {
            var obj = aqh[770];
            if (obj == null)
                obj = aqi(770, 13462, 15);
            return obj;
        }

        public static string Hv() {
            var obj = aqh[771];
            if (obj == null)
                obj = aqi(771, 13477, 16);
            return obj;
        }

        /// <summary>
        /// Slot 772 takes 13 positions from 13493, ending at 13505.
        /// </summary>
        public static string HW() {
            var obj = aqh[772];
            if (obj == null)
                obj = aqi(772, 13493, 13);
            return obj;
        }

        public static string Hw() {
            var obj = aqh[773];
            if (obj == null)
                obj = aqi(773, 13506, 17);
            return obj;
        }

        public static string HX() {
            var obj = aqh[774];
            if (obj == null)
                obj = aqi(774, 13523, 19);
            return obj;
        }

        /// <summary>
        /// Slot 775 has a short 4-position range, 13542 to 13545.
        /// </summary>
        public static string Hx() {
            var obj = aqh[775];
            if (obj == null)
                obj = aqi(775, 13542, 4);
            return obj;
        }

        public static string HY() {
            var obj = aqh[776];
            if (obj == null)
                obj = aqi(776, 13546, 9);
            return obj;
        }

        public static string Hy() {
            var obj = aqh[777];
            if (obj == null)
                obj = aqi(777, 13555, 13);
            return obj;
        }

        public static string HZ() {
            var obj = aqh[778];
            if (obj == null)
                obj = aqi(778, 13568, 14);
            return obj;
        }

        /// <summary>
        /// Slot 779 closes the capital-H names with 10 positions, 13582 to 13591.
        /// </summary>
        public static string Hz() {
            var obj = aqh[779];
            if (obj == null)
                obj = aqi(779, 13582, 10);
            return obj;
        }

        /// <summary>
        /// Names with a lowercase h begin at slot 780. Its range of 15 positions from 13592 ends at
        /// 13606, and ha's 15 follow from 13607.
        /// </summary>
        public static string hA() {
            var obj = aqh[780];
            if (obj == null)
                obj = aqi(780, 13592, 15);
            return obj;
        }

        public static string ha() {
            var obj = aqh[781];
            if (obj == null)
                obj = aqi(781, 13607, 15);
            return obj;
        }

        /// <summary>
        /// Slot 782 takes 6 positions, 13622 to 13627.
        /// </summary>
        public static string hB() {
            var obj = aqh[782];
            if (obj == null)
                obj = aqi(782, 13622, 6);
            return obj;
        }

        public static string hb() {
            var obj = aqh[783];
            if (obj == null)
                obj = aqi(783, 13628, 10);
            return obj;
        }

        public static string hC() {
            var obj = aqh[784];
            if (obj == null)
                obj = aqi(784, 13638, 13);
            return obj;
        }

        /// <summary>
        /// Slot 785 covers 7 positions from 13651, ending at 13657.
        /// </summary>
        public static string hc() {
            var obj = aqh[785];
            if (obj == null)
                obj = aqi(785, 13651, 7);
            return obj;
        }

        public static string hD() {
            var obj = aqh[786];
            if (obj == null)
                obj = aqi(786, 13658, 13);
            return obj;
        }

        public static string hd() {
            var obj = aqh[787];
            if (obj == null)
                obj = aqi(787, 13671, 11);
            return obj;
        }

        /// <summary>
        /// Slot 788 has 9 positions, 13682 to 13690, and he starts at 13691.
        /// </summary>
        public static string hE() {
            var obj = aqh[788];
            if (obj == null)
                obj = aqi(788, 13682, 9);
            return obj;
        }

        public static string he() {
            var obj = aqh[789];
            if (obj == null)
                obj = aqi(789, 13691, 15);
            return obj;
        }

        public static string hF() {
            var obj = aqh[790];
            if (obj == null)
                obj = aqi(790, 13706, 10);
            return obj;
        }

        public static string hf() {
            var obj = aqh[791];
            if (obj == null)
                obj = aqi(791, 13716, 15);
            return obj;
        }

        public static string hG() {
            var obj = aqh[792];
            if (obj == null)
                obj = aqi(792, 13731, 10);
            return obj;
        }

        /// <summary>
        /// Slot 793 covers 13741 to 13749 (9 positions).
        /// </summary>
        public static string hg() {
            var obj = aqh[793];
            if (obj == null)
                obj = aqi(793, 13741, 9);
            return obj;
        }

        public static string hH() {
            var obj = aqh[794];
            if (obj == null)
                obj = aqi(794, 13750, 11);
            return obj;
        }

        public static string hh() {
            var obj = aqh[795];
            if (obj == null)
                obj = aqi(795, 13761, 13);
            return obj;
        }

        public static string hI() {
            var obj = aqh[796];
            if (obj == null)
                obj = aqi(796, 13774, 12);
            return obj;
        }

        /// <summary>
        /// Slot 797 takes 8 positions from 13786, and 13786 + 8 = 13794 gives hJ's start.
        /// </summary>
        public static string hi() {
            var obj = aqh[797];
            if (obj == null)
                obj = aqi(797, 13786, 8);
            return obj;
        }

        public static string hJ() {
            var obj = aqh[798];
            if (obj == null)
                obj = aqi(798, 13794, 13);
            return obj;
        }

        public static string hj() {
            var obj = aqh[799];
            if (obj == null)
                obj = aqi(799, 13807, 7);
            return obj;
        }

        public static string hK() {
            var obj = aqh[800];
            if (obj == null)
                obj = aqi(800, 13814, 11);
            return obj;
        }

        /// <summary>
        /// Slot 801 covers 20 positions, 13825 to 13844.
        /// </summary>
        public static string hk() {
            var obj = aqh[801];
            if (obj == null)
                obj = aqi(801, 13825, 20);
            return obj;
        }

        public static string hL() {
            var obj = aqh[802];
            if (obj == null)
                obj = aqi(802, 13845, 13);
            return obj;
        }

        /// <summary>
        /// Slot 803 has a 4-position range, 13858 to 13861.
        /// </summary>
        public static string hl() {
            var obj = aqh[803];
            if (obj == null)
                obj = aqi(803, 13858, 4);
            return obj;
        }

        public static string hM() {
            var obj = aqh[804];
            if (obj == null)
                obj = aqi(804, 13862, 8);
            return obj;
        }

        public static string hm() {
            var obj = aqh[805];
            if (obj == null)
                obj = aqi(805, 13870, 12);
            return obj;
        }

        /// <summary>
        /// Slot 806 takes 20 positions from 13882 through 13901.
        /// </summary>
        public static string hN() {
            var obj = aqh[806];
            if (obj == null)
                obj = aqi(806, 13882, 20);
            return obj;
        }

        public static string hn() {
            var obj = aqh[807];
            if (obj == null)
                obj = aqi(807, 13902, 13);
            return obj;
        }

        /// <summary>
        /// hO, ho and hP each ask for 10 positions in a row: 13915 to 13924, 13925 to 13934 and
        /// 13935 to 13944 for slots 808, 809 and 810.
        /// </summary>
        public static string hO() {
            var obj = aqh[808];
            if (obj == null)
                obj = aqi(808, 13915, 10);
            return obj;
        }

        public static string ho() {
            var obj = aqh[809];
            if (obj == null)
                obj = aqi(809, 13925, 10);
            return obj;
        }

        public static string hP() {
            var obj = aqh[810];
            if (obj == null)
                obj = aqi(810, 13935, 10);
            return obj;
        }

        public static string hp() {
            var obj = aqh[811];
            if (obj == null)
                obj = aqi(811, 13945, 9);
            return obj;
        }

        public static string hQ() {
            var obj = aqh[812];
            if (obj == null)
                obj = aqi(812, 13954, 11);
            return obj;
        }

        public static string hq() {
            var obj = aqh[813];
            if (obj == null)
                obj = aqi(813, 13965, 15);
            return obj;
        }

        /// <summary>
        /// Slot 814 covers 20 positions, 13980 to 13999, so hr starts at 14000.
        /// </summary>
        public static string hR() {
            var obj = aqh[814];
            if (obj == null)
                obj = aqi(814, 13980, 20);
            return obj;
        }

        /// <summary>
        /// Slot 815 takes 6 positions, 14000 to 14005.
        /// </summary>
        public static string hr() {
            var obj = aqh[815];
            if (obj == null)
                obj = aqi(815, 14000, 6);
            return obj;
        }

        public static string hS() {
            var obj = aqh[816];
            if (obj == null)
                obj = aqi(816, 14006, 9);
            return obj;
        }

        public static string hs() {
            var obj = aqh[817];
            if (obj == null)
                obj = aqi(817, 14015, 15);
            return obj;
        }

        public static string hT() {
            var obj = aqh[818];
            if (obj == null)
                obj = aqi(818, 14030, 7);
            return obj;
        }

        public static string ht() {
            var obj = aqh[819];
            if (obj == null)
                obj = aqi(819, 14037, 11);
            return obj;
        }

        /// <summary>
        /// Slot 820 begins a stretch of longer ranges: 32 positions from 14048, ending at 14079.
        /// </summary>
        public static string hU() {
            var obj = aqh[820];
            if (obj == null)
                obj = aqi(820, 14048, 32);
            return obj;
        }

        /// <summary>
        /// Slot 821 covers 39 positions, 14080 to 14118.
        /// </summary>
        public static string hu() {
            var obj = aqh[821];
            if (obj == null)
                obj = aqi(821, 14080, 39);
            return obj;
        }

        /// <summary>
        /// Slot 822 takes 44 positions from 14119 through 14162.
        /// </summary>
        public static string hV() {
            var obj = aqh[822];
            if (obj == null)
                obj = aqi(822, 14119, 44);
            return obj;
        }

        /// <summary>
        /// Slot 823 covers 36 positions, 14163 to 14198.
        /// </summary>
        public static string hv() {
            var obj = aqh[823];
            if (obj == null)
                obj = aqi(823, 14163, 36);
            return obj;
        }

        /// <summary>
        /// Slot 824 takes 28 positions from 14199, and 14199 + 28 = 14227 gives hw's start.
        /// </summary>
        public static string hW() {
            var obj = aqh[824];
            if (obj == null)
                obj = aqi(824, 14199, 28);
            return obj;
        }

        public static string hw() {
            var obj = aqh[825];
            if (obj == null)
                obj = aqi(825, 14227, 20);
            return obj;
        }

        /// <summary>
        /// hX and hx both take 16 positions, covering 14247 to 14262 and 14263 to 14278 for slots
        /// 826 and 827.
        /// </summary>
        public static string hX() {
            var obj = aqh[826];
            if (obj == null)
                obj = aqi(826, 14247, 16);
            return obj;
        }

        public static string hx() {
            var obj = aqh[827];
            if (obj == null)
                obj = aqi(827, 14263, 16);
            return obj;
        }

        /// <summary>
        /// hY and hy both take 15 positions, covering 14279 to 14293 and 14294 to 14308 for slots
        /// 828 and 829.
        /// </summary>
        public static string hY() {
            var obj = aqh[828];
            if (obj == null)
                obj = aqi(828, 14279, 15);
            return obj;
        }

        public static string hy() {
            var obj = aqh[829];
            if (obj == null)
                obj = aqi(829, 14294, 15);
            return obj;
        }

        public static string hZ() {
            var obj = aqh[830];
            if (obj == null)
                obj = aqi(830, 14309, 9);
            return obj;
        }

        /// <summary>
        /// Slot 831 covers 18 positions, 14318 to 14335.
        /// </summary>
        public static string hz() {
            var obj = aqh[831];
            if (obj == null)
                obj = aqi(831, 14318, 18);
            return obj;
        }

        /// <summary>
        /// Capital-I names begin at slot 832 with 6 positions, 14336 to 14341.
        /// </summary>
        public static string IA() {
            var obj = aqh[832];
            if (obj == null)
                obj = aqi(832, 14336, 6);
            return obj;
        }

        public static string Ia() {
            var obj = aqh[833];
            if (obj == null)
                obj = aqi(833, 14342, 9);
            return obj;
        }

        public static string IB() {
            var obj = aqh[834];
            if (obj == null)
                obj = aqi(834, 14351, 10);
            return obj;
        }

        public static string Ib() {
            var obj = aqh[835];
            if (obj == null)
                obj = aqi(835, 14361, 11);
            return obj;
        }

        public static string IC() {
            var obj = aqh[836];
            if (obj == null)
                obj = aqi(836, 14372, 14);
            return obj;
        }

        public static string Ic() {
            var obj = aqh[837];
            if (obj == null)
                obj = aqi(837, 14386, 13);
            return obj;
        }

        /// <summary>
        /// Slot 838 covers 14399 to 14411 (13 positions), the same length as Ic just before it.
        /// </summary>
        public static string ID() {
            var obj = aqh[838];
            if (obj == null)
                obj = aqi(838, 14399, 13);
            return obj;
        }

        public static string Id() {
            var obj = aqh[839];
            if (obj == null)
                obj = aqi(839, 14412, 16);
            return obj;
        }

        public static string IE() {
            var obj = aqh[840];
            if (obj == null)
                obj = aqi(840, 14428, 15);
            return obj;
        }

        public static string Ie() {
            var obj = aqh[841];
            if (obj == null)
                obj = aqi(841, 14443, 13);
            return obj;
        }

        public static string IF() {
            var obj = aqh[842];
            if (obj == null)
                obj = aqi(842, 14456, 14);
            return obj;
        }

        /// <summary>
        /// If is an ordinary identifier, since C# keywords are lowercase only. Slot 843 covers 7
        /// positions, 14470 to 14476.
        /// </summary>
        public static string If() {
            var obj = aqh[843];
            if (obj == null)
                obj = aqi(843, 14470, 7);
            return obj;
        }

        public static string IG() {
            var obj = aqh[844];
            if (obj == null)
                obj = aqi(844, 14477, 9);
            return obj;
        }

        public static string Ig() {
            var obj = aqh[845];
            if (obj == null)
                obj = aqi(845, 14486, 14);
            return obj;
        }

        public static string IH() {
            var obj = aqh[846];
            if (obj == null)
                obj = aqi(846, 14500, 11);
            return obj;
        }

        /// <summary>
        /// Slot 847 takes 4 positions, 14511 to 14514.
        /// </summary>
        public static string Ih() {
            var obj = aqh[847];
            if (obj == null)
                obj = aqi(847, 14511, 4);
            return obj;
        }

        public static string II() {
            var obj = aqh[848];
            if (obj == null)
                obj = aqi(848, 14515, 5);
            return obj;
        }

        public static string Ii() {
            var obj = aqh[849];
            if (obj == null)
                obj = aqi(849, 14520, 7);
            return obj;
        }

        /// <summary>
        /// Slot 850 has a 2-position range, 14527 and 14528.
        /// </summary>
        public static string IJ() {
            var obj = aqh[850];
            if (obj == null)
                obj = aqi(850, 14527, 2);
            return obj;
        }

        public static string Ij() {
            var obj = aqh[851];
            if (obj == null)
                obj = aqi(851, 14529, 6);
            return obj;
        }

        public static string IK() {
            var obj = aqh[852];
            if (obj == null)
                obj = aqi(852, 14535, 10);
            return obj;
        }

        public static string Ik() {
            var obj = aqh[853];
            if (obj == null)
                obj = aqi(853, 14545, 11);
            return obj;
        }

        public static string IL() {
            var obj = aqh[854];
            if (obj == null)
                obj = aqi(854, 14556, 13);
            return obj;
        }

        public static string Il() {
            var obj = aqh[855];
            if (obj == null)
                obj = aqi(855, 14569, 12);
            return obj;
        }

        /// <summary>
        /// IM and Im both take 22 positions, covering 14581 to 14602 and 14603 to 14624 for slots
        /// 856 and 857.
        /// </summary>
        public static string IM() {
            var obj = aqh[856];
            if (obj == null)
                obj = aqi(856, 14581, 22);
            return obj;
        }

        public static string Im() {
            var obj = aqh[857];
            if (obj == null)
                obj = aqi(857, 14603, 22);
            return obj;
        }

        /// <summary>
        /// Slot 858 covers 11 positions, 14625 to 14635. The name IN compiles as written because
        /// only lowercase in is reserved.
        /// </summary>
        public static string IN() {
            var obj = aqh[858];
            if (obj == null)
                obj = aqi(858, 14625, 11);
            return obj;
        }

        public static string In() {
            var obj = aqh[859];
            if (obj == null)
                obj = aqi(859, 14636, 18);
            return obj;
        }

        public static string IO() {
            var obj = aqh[860];
            if (obj == null)
                obj = aqi(860, 14654, 6);
            return obj;
        }

        public static string Io() {
            var obj = aqh[861];
            if (obj == null)
                obj = aqi(861, 14660, 8);
            return obj;
        }

        public static string IP() {
            var obj = aqh[862];
            if (obj == null)
                obj = aqi(862, 14668, 9);
            return obj;
        }

        public static string Ip() {
            var obj = aqh[863];
            if (obj == null)
                obj = aqi(863, 14677, 9);
            return obj;
        }

        public static string IQ() {
            var obj = aqh[864];
            if (obj == null)
                obj = aqi(864, 14686, 10);
            return obj;
        }

        public static string Iq() {
            var obj = aqh[865];
            if (obj == null)
                obj = aqi(865, 14696, 8);
            return obj;
        }

        public static string IR() {
            var obj = aqh[866];
            if (obj == null)
                obj = aqi(866, 14704, 12);
            return obj;
        }

        public static string Ir() {
            var obj = aqh[867];
            if (obj == null)
                obj = aqi(867, 14716, 13);
            return obj;
        }

        /// <summary>
        /// Slot 868 takes 19 positions, 14729 to 14747.
        /// </summary>
        public static string IS() {
            var obj = aqh[868];
            if (obj == null)
                obj = aqi(868, 14729, 19);
            return obj;
        }

        public static string Is() {
            var obj = aqh[869];
            if (obj == null)
                obj = aqi(869, 14748, 16);
            return obj;
        }

        public static string IT() {
            var obj = aqh[870];
            if (obj == null)
                obj = aqi(870, 14764, 12);
            return obj;
        }

        public static string It() {
            var obj = aqh[871];
            if (obj == null)
                obj = aqi(871, 14776, 21);
            return obj;
        }

        /// <summary>
        /// Slot 872 covers 23 positions from 14797 through 14819.
        /// </summary>
        public static string IU() {
            var obj = aqh[872];
            if (obj == null)
                obj = aqi(872, 14797, 23);
            return obj;
        }

        public static string Iu() {
            var obj = aqh[873];
            if (obj == null)
                obj = aqi(873, 14820, 22);
            return obj;
        }

        public static string IV() {
            var obj = aqh[874];
            if (obj == null)
                obj = aqi(874, 14842, 19);
            return obj;
        }

        public static string Iv() {
            var obj = aqh[875];
            if (obj == null)
                obj = aqi(875, 14861, 18);
            return obj;
        }

        public static string IW() {
            var obj = aqh[876];
            if (obj == null)
                obj = aqi(876, 14879, 20);
            return obj;
        }

        public static string Iw() {
            var obj = aqh[877];
            if (obj == null)
                obj = aqi(877, 14899, 18);
            return obj;
        }

        /// <summary>
        /// Slot 878 has 29 positions, 14917 to 14945.
        /// </summary>
        public static string IX() {
            var obj = aqh[878];
            if (obj == null)
                obj = aqi(878, 14917, 29);
            return obj;
        }

        public static string Ix() {
            var obj = aqh[879];
            if (obj == null)
                obj = aqi(879, 14946, 12);
            return obj;
        }

        public static string IY() {
            var obj = aqh[880];
            if (obj == null)
                obj = aqi(880, 14958, 11);
            return obj;
        }

        public static string Iy() {
            var obj = aqh[881];
            if (obj == null)
                obj = aqi(881, 14969, 16);
            return obj;
        }

        public static string IZ() {
            var obj = aqh[882];
            if (obj == null)
                obj = aqi(882, 14985, 13);
            return obj;
        }

        /// <summary>
        /// Slot 883 covers 14998 to 15012 (15 positions), and the lowercase-i names then start at
        /// 15013.
        /// </summary>
        public static string Iz() {
            var obj = aqh[883];
            if (obj == null)
                obj = aqi(883, 14998, 15);
            return obj;
        }

        /// <summary>
        /// Slot 884 takes 16 positions, 15013 to 15028.
        /// </summary>
        public static string iA() {
            var obj = aqh[884];
            if (obj == null)
                obj = aqi(884, 15013, 16);
            return obj;
        }

        public static string ia() {
            var obj = aqh[885];
            if (obj == null)
                obj = aqi(885, 15029, 10);
            return obj;
        }

        public static string iB() {
            var obj = aqh[886];
            if (obj == null)
                obj = aqi(886, 15039, 14);
            return obj;
        }

        public static string ib() {
            var obj = aqh[887];
            if (obj == null)
                obj = aqi(887, 15053, 13);
            return obj;
        }

        public static string iC() {
            var obj = aqh[888];
            if (obj == null)
                obj = aqi(888, 15066, 14);
            return obj;
        }

        public static string ic() {
            var obj = aqh[889];
            if (obj == null)
                obj = aqi(889, 15080, 18);
            return obj;
        }

        public static string iD() {
            var obj = aqh[890];
            if (obj == null)
                obj = aqi(890, 15098, 12);
            return obj;
        }

        /// <summary>
        /// id is not a C# keyword, so it needs no @ prefix. Slot 891 covers 8 positions, 15110 to
        /// 15117.
        /// </summary>
        public static string id() {
            var obj = aqh[891];
            if (obj == null)
                obj = aqi(891, 15110, 8);
            return obj;
        }

        public static string iE() {
            var obj = aqh[892];
            if (obj == null)
                obj = aqi(892, 15118, 14);
            return obj;
        }

        public static string ie() {
            var obj = aqh[893];
            if (obj == null)
                obj = aqi(893, 15132, 18);
            return obj;
        }

        public static string iF() {
            var obj = aqh[894];
            if (obj == null)
                obj = aqi(894, 15150, 17);
            return obj;
        }

        public static string @if() {
            var obj = aqh[895];
            if (obj == null)
                obj = aqi(895, 15167, 14);
            return obj;
        }

        public static string iG() {
            var obj = aqh[896];
            if (obj == null)
                obj = aqi(896, 15181, 16);
            return obj;
        }

        public static string ig() {
            var obj = aqh[897];
            if (obj == null)
                obj = aqi(897, 15197, 12);
            return obj;
        }

        public static string iH() {
            var obj = aqh[898];
            if (obj == null)
                obj = aqi(898, 15209, 17);
            return obj;
        }

        public static string ih() {
            var obj = aqh[899];
            if (obj == null)
                obj = aqi(899, 15226, 18);
            return obj;
        }

        public static string iI() {
            var obj = aqh[900];
            if (obj == null)
                obj = aqi(900, 15244, 15);
            return obj;
        }

        public static string ii() {
            var obj = aqh[901];
            if (obj == null)
                obj = aqi(901, 15259, 16);
            return obj;
        }

        /// <summary>
        /// Slot 902 takes 21 positions from 15275, ending at 15295.
        /// </summary>
        public static string iJ() {
            var obj = aqh[902];
            if (obj == null)
                obj = aqi(902, 15275, 21);
            return obj;
        }

        /// <summary>
        /// ij and iK each ask for 9 positions: 15296 to 15304 for slot 903 and 15305 to 15313 for
        /// slot 904.
        /// </summary>
        public static string ij() {
            var obj = aqh[903];
            if (obj == null)
                obj = aqi(903, 15296, 9);
            return obj;
        }

        public static string iK() {
            var obj = aqh[904];
            if (obj == null)
                obj = aqi(904, 15305, 9);
            return obj;
        }

        public static string ik() {
            var obj = aqh[905];
            if (obj == null)
                obj = aqi(905, 15314, 12);
            return obj;
        }

        public static string iL() {
            var obj = aqh[906];
            if (obj == null)
                obj = aqi(906, 15326, 10);
            return obj;
        }

        public static string il() {
            var obj = aqh[907];
            if (obj == null)
                obj = aqi(907, 15336, 14);
            return obj;
        }

        public static string iM() {
            var obj = aqh[908];
            if (obj == null)
                obj = aqi(908, 15350, 9);
            return obj;
        }

        public static string im() {
            var obj = aqh[909];
            if (obj == null)
                obj = aqi(909, 15359, 8);
            return obj;
        }

        /// <summary>
        /// Slot 910 covers 24 positions, 15367 to 15390.
        /// </summary>
        public static string iN() {
            var obj = aqh[910];
            if (obj == null)
                obj = aqi(910, 15367, 24);
            return obj;
        }

        public static string @in() {
            var obj = aqh[911];
            if (obj == null)
                obj = aqi(911, 15391, 22);
            return obj;
        }

        public static string iO() {
            var obj = aqh[912];
            if (obj == null)
                obj = aqi(912, 15413, 8);
            return obj;
        }

        public static string io() {
            var obj = aqh[913];
            if (obj == null)
                obj = aqi(913, 15421, 16);
            return obj;
        }

        public static string iP() {
            var obj = aqh[914];
            if (obj == null)
                obj = aqi(914, 15437, 7);
            return obj;
        }

        /// <summary>
        /// Slot 915 takes 5 positions, 15444 to 15448.
        /// </summary>
        public static string ip() {
            var obj = aqh[915];
            if (obj == null)
                obj = aqi(915, 15444, 5);
            return obj;
        }

        public static string iQ() {
            var obj = aqh[916];
            if (obj == null)
                obj = aqi(916, 15449, 7);
            return obj;
        }

        public static string iq() {
            var obj = aqh[917];
            if (obj == null)
                obj = aqi(917, 15456, 9);
            return obj;
        }

        public static string iR() {
            var obj = aqh[918];
            if (obj == null)
                obj = aqi(918, 15465, 7);
            return obj;
        }

        /// <summary>
        /// Slot 919 covers 15472 to 15476 (5 positions).
        /// </summary>
        public static string ir() {
            var obj = aqh[919];
            if (obj == null)
                obj = aqi(919, 15472, 5);
            return obj;
        }

        public static string iS() {
            var obj = aqh[920];
            if (obj == null)
                obj = aqi(920, 15477, 9);
            return obj;
        }

        public static string @is() {
            var obj = aqh[921];
            if (obj == null)
                obj = aqi(921, 15486, 4);
            return obj;
        }

        public static string iT() {
            var obj = aqh[922];
            if (obj == null)
                obj = aqi(922, 15490, 5);
            return obj;
        }

        /// <summary>
        /// it is not reserved, so it keeps its plain name. Slot 923 covers 13 positions, 15495 to
        /// 15507.
        /// </summary>
        public static string it() {
            var obj = aqh[923];
            if (obj == null)
                obj = aqi(923, 15495, 13);
            return obj;
        }

        public static string iU() {
            var obj = aqh[924];
            if (obj == null)
                obj = aqi(924, 15508, 18);
            return obj;
        }

        public static string iu() {
            var obj = aqh[925];
            if (obj == null)
                obj = aqi(925, 15526, 17);
            return obj;
        }

        public static string iV() {
            var obj = aqh[926];
            if (obj == null)
                obj = aqi(926, 15543, 15);
            return obj;
        }

        public static string iv() {
            var obj = aqh[927];
            if (obj == null)
                obj = aqi(927, 15558, 15);
            return obj;
        }

        /// <summary>
        /// Slot 928 takes 24 positions from 15573, and 15573 + 24 = 15597 gives iw's start.
        /// </summary>
        public static string iW() {
            var obj = aqh[928];
            if (obj == null)
                obj = aqi(928, 15573, 24);
            return obj;
        }

        public static string iw() {
            var obj = aqh[929];
            if (obj == null)
                obj = aqi(929, 15597, 11);
            return obj;
        }

        public static string iX() {
            var obj = aqh[930];
            if (obj == null)
                obj = aqi(930, 15608, 10);
            return obj;
        }

        public static string ix() {
            var obj = aqh[931];
            if (obj == null)
                obj = aqi(931, 15618, 12);
            return obj;
        }

        public static string iY() {
            var obj = aqh[932];
            if (obj == null)
                obj = aqi(932, 15630, 8);
            return obj;
        }

        public static string iy() {
            var obj = aqh[933];
            if (obj == null)
                obj = aqi(933, 15638, 9);
            return obj;
        }

        public static string iZ() {
            var obj = aqh[934];
            if (obj == null)
                obj = aqi(934, 15647, 13);
            return obj;
        }

        /// <summary>
        /// Slot 935 closes the lowercase-i names with 16 positions, 15660 to 15675.
        /// </summary>
        public static string iz() {
            var obj = aqh[935];
            if (obj == null)
                obj = aqi(935, 15660, 16);
            return obj;
        }

        /// <summary>
        /// Capital-J names begin at slot 936 with 14 positions, 15676 to 15689.
        /// </summary>
        public static string JA() {
            var obj = aqh[936];
            if (obj == null)
                obj = aqi(936, 15676, 14);
            return obj;
        }

        public static string Ja() {
            var obj = aqh[937];
            if (obj == null)
                obj = aqi(937, 15690, 15);
            return obj;
        }

        public static string JB() {
            var obj = aqh[938];
            if (obj == null)
                obj = aqi(938, 15705, 11);
            return obj;
        }

        public static string Jb() {
            var obj = aqh[939];
            if (obj == null)
                obj = aqi(939, 15716, 9);
            return obj;
        }

        public static string JC() {
            var obj = aqh[940];
            if (obj == null)
                obj = aqi(940, 15725, 8);
            return obj;
        }

        public static string Jc() {
            var obj = aqh[941];
            if (obj == null)
                obj = aqi(941, 15733, 10);
            return obj;
        }

        /// <summary>
        /// JD, Jd, JE and Je all take 15 positions in a row, from 15743 up to 15802, for slots 942
        /// to 945.
        /// </summary>
        public static string JD() {
            var obj = aqh[942];
            if (obj == null)
                obj = aqi(942, 15743, 15);
            return obj;
        }

        public static string Jd() {
            var obj = aqh[943];
            if (obj == null)
                obj = aqi(943, 15758, 15);
            return obj;
        }

        public static string JE() {
            var obj = aqh[944];
            if (obj == null)
                obj = aqi(944, 15773, 15);
            return obj;
        }

        public static string Je() {
            var obj = aqh[945];
            if (obj == null)
                obj = aqi(945, 15788, 15);
            return obj;
        }

        /// <summary>
        /// JF, Jf, JG and Jg each take 19 positions: 15803 to 15821, 15822 to 15840, 15841 to 15859
        /// and 15860 to 15878.
        /// </summary>
        public static string JF() {
            var obj = aqh[946];
            if (obj == null)
                obj = aqi(946, 15803, 19);
            return obj;
        }

        public static string Jf() {
            var obj = aqh[947];
            if (obj == null)
                obj = aqi(947, 15822, 19);
            return obj;
        }

        public static string JG() {
            var obj = aqh[948];
            if (obj == null)
                obj = aqi(948, 15841, 19);
            return obj;
        }

        public static string Jg() {
            var obj = aqh[949];
            if (obj == null)
                obj = aqi(949, 15860, 19);
            return obj;
        }

        /// <summary>
        /// JH, Jh, JI and Ji each take 16 positions for slots 950 to 953, covering 15879 up to
        /// 15942.
        /// </summary>
        public static string JH() {
            var obj = aqh[950];
            if (obj == null)
                obj = aqi(950, 15879, 16);
            return obj;
        }

        public static string Jh() {
            var obj = aqh[951];
            if (obj == null)
                obj = aqi(951, 15895, 16);
            return obj;
        }

        public static string JI() {
            var obj = aqh[952];
            if (obj == null)
                obj = aqi(952, 15911, 16);
            return obj;
        }

        public static string Ji() {
            var obj = aqh[953];
            if (obj == null)
                obj = aqi(953, 15927, 16);
            return obj;
        }

        /// <summary>
        /// Slot 954 takes 18 positions, 15943 to 15960.
        /// </summary>
        public static string JJ() {
            var obj = aqh[954];
            if (obj == null)
                obj = aqi(954, 15943, 18);
            return obj;
        }

        public static string Jj() {
            var obj = aqh[955];
            if (obj == null)
                obj = aqi(955, 15961, 12);
            return obj;
        }

        public static string JK() {
            var obj = aqh[956];
            if (obj == null)
                obj = aqi(956, 15973, 13);
            return obj;
        }

        public static string Jk() {
            var obj = aqh[957];
            if (obj == null)
                obj = aqi(957, 15986, 16);
            return obj;
        }

        public static string JL() {
            var obj = aqh[958];
            if (obj == null)
                obj = aqi(958, 16002, 9);
            return obj;
        }

        public static string Jl() {
            var obj = aqh[959];
            if (obj == null)
                obj = aqi(959, 16011, 15);
            return obj;
        }

        /// <summary>
        /// Slot 960 covers 22 positions, 16026 to 16047.
        /// </summary>
        public static string JM() {
            var obj = aqh[960];
            if (obj == null)
                obj = aqi(960, 16026, 22);
            return obj;
        }

        public static string Jm() {
            var obj = aqh[961];
            if (obj == null)
                obj = aqi(961, 16048, 13);
            return obj;
        }

        /// <summary>
        /// Slot 962 takes 20 positions from 16061, ending at 16080.
        /// </summary>
        public static string JN() {
            var obj = aqh[962];
            if (obj == null)
                obj = aqi(962, 16061, 20);
            return obj;
        }

        public static string Jn() {
            var obj = aqh[963];
            if (obj == null)
                obj = aqi(963, 16081, 17);
            return obj;
        }

        public static string JO() {
            var obj = aqh[964];
            if (obj == null)
                obj = aqi(964, 16098, 18);
            return obj;
        }

        public static string Jo() {
            var obj = aqh[965];
            if (obj == null)
                obj = aqi(965, 16116, 14);
            return obj;
        }

        public static string JP() {
            var obj = aqh[966];
            if (obj == null)
                obj = aqi(966, 16130, 8);
            return obj;
        }

        public static string Jp() {
            var obj = aqh[967];
            if (obj == null)
                obj = aqi(967, 16138, 7);
            return obj;
        }

        public static string JQ() {
            var obj = aqh[968];
            if (obj == null)
                obj = aqi(968, 16145, 9);
            return obj;
        }

        public static string Jq() {
            var obj = aqh[969];
            if (obj == null)
                obj = aqi(969, 16154, 11);
            return obj;
        }

        public static string JR() {
            var obj = aqh[970];
            if (obj == null)
                obj = aqi(970, 16165, 15);
            return obj;
        }

        public static string Jr() {
            var obj = aqh[971];
            if (obj == null)
                obj = aqi(971, 16180, 17);
            return obj;
        }

        public static string JS() {
            var obj = aqh[972];
            if (obj == null)
                obj = aqi(972, 16197, 5);
            return obj;
        }

        /// <summary>
        /// Slot 973 covers 31 positions, 16202 to 16232, a long range between two 5- and 4-position
        /// ones.
        /// </summary>
        public static string Js() {
            var obj = aqh[973];
            if (obj == null)
                obj = aqi(973, 16202, 31);
            return obj;
        }

        /// <summary>
        /// Slot 974 takes 4 positions, 16233 to 16236.
        /// </summary>
        public static string JT() {
            var obj = aqh[974];
            if (obj == null)
                obj = aqi(974, 16233, 4);
            return obj;
        }

        /// <summary>
        /// Slot 975 has 3 positions, 16237 to 16239.
        /// </summary>
        public static string Jt() {
            var obj = aqh[975];
            if (obj == null)
                obj = aqi(975, 16237, 3);
            return obj;
        }

        /// <summary>
        /// JU and Ju each read 5 positions: 16240 to 16244 for slot 976 and 16245 to 16249 for slot
        /// 977.
        /// </summary>
        public static string JU() {
            var obj = aqh[976];
            if (obj == null)
                obj = aqi(976, 16240, 5);
            return obj;
        }

        public static string Ju() {
            var obj = aqh[977];
            if (obj == null)
                obj = aqi(977, 16245, 5);
            return obj;
        }

        public static string JV() {
            var obj = aqh[978];
            if (obj == null)
                obj = aqi(978, 16250, 11);
            return obj;
        }

        public static string Jv() {
            var obj = aqh[979];
            if (obj == null)
                obj = aqi(979, 16261, 6);
            return obj;
        }

        /// <summary>
        /// Slot 980 covers 4 positions, 16267 to 16270.
        /// </summary>
        public static string JW() {
            var obj = aqh[980];
            if (obj == null)
                obj = aqi(980, 16267, 4);
            return obj;
        }

        public static string Jw() {
            var obj = aqh[981];
            if (obj == null)
                obj = aqi(981, 16271, 10);
            return obj;
        }

        public static string JX() {
            var obj = aqh[982];
            if (obj == null)
                obj = aqi(982, 16281, 17);
            return obj;
        }

        public static string Jx() {
            var obj = aqh[983];
            if (obj == null)
                obj = aqi(983, 16298, 8);
            return obj;
        }

        public static string JY() {
            var obj = aqh[984];
            if (obj == null)
                obj = aqi(984, 16306, 15);
            return obj;
        }

        public static string Jy() {
            var obj = aqh[985];
            if (obj == null)
                obj = aqi(985, 16321, 12);
            return obj;
        }

        public static string JZ() {
            var obj = aqh[986];
            if (obj == null)
                obj = aqi(986, 16333, 13);
            return obj;
        }

        public static string Jz() {
            var obj = aqh[987];
            if (obj == null)
                obj = aqi(987, 16346, 10);
            return obj;
        }

        /// <summary>
        /// Lowercase-j names begin at slot 988 with 4 positions, 16356 to 16359.
        /// </summary>
        public static string jA() {
            var obj = aqh[988];
            if (obj == null)
                obj = aqi(988, 16356, 4);
            return obj;
        }

        public static string ja() {
            var obj = aqh[989];
            if (obj == null)
                obj = aqi(989, 16360, 10);
            return obj;
        }

        public static string jB() {
            var obj = aqh[990];
            if (obj == null)
                obj = aqi(990, 16370, 6);
            return obj;
        }

        public static string jb() {
            var obj = aqh[991];
            if (obj == null)
                obj = aqi(991, 16376, 8);
            return obj;
        }

        public static string jC() {
            var obj = aqh[992];
            if (obj == null)
                obj = aqi(992, 16384, 12);
            return obj;
        }

        public static string jc() {
            var obj = aqh[993];
            if (obj == null)
                obj = aqi(993, 16396, 5);
            return obj;
        }

        /// <summary>
        /// Slot 994 reads 3 positions, 16401 to 16403.
        /// </summary>
        public static string jD() {
            var obj = aqh[994];
            if (obj == null)
                obj = aqi(994, 16401, 3);
            return obj;
        }

        public static string jd() {
            var obj = aqh[995];
            if (obj == null)
                obj = aqi(995, 16404, 7);
            return obj;
        }

        public static string jE() {
            var obj = aqh[996];
            if (obj == null)
                obj = aqi(996, 16411, 7);
            return obj;
        }

        public static string je() {
            var obj = aqh[997];
            if (obj == null)
                obj = aqi(997, 16418, 6);
            return obj;
        }

        public static string jF() {
            var obj = aqh[998];
            if (obj == null)
                obj = aqi(998, 16424, 4);
            return obj;
        }

        public static string jf() {
            var obj = aqh[999];
            if (obj == null)
                obj = aqi(999, 16428, 9);
            return obj;
        }

        /// <summary>
        /// Slot 1000 is the first four-digit index. It covers 5 positions, 16437 to 16441.
        /// </summary>
        public static string jG() {
            var obj = aqh[1000];
            if (obj == null)
                obj = aqi(1000, 16437, 5);
            return obj;
        }

        public static string jg() {
            var obj = aqh[1001];
            if (obj == null)
                obj = aqi(1001, 16442, 7);
            return obj;
        }

        public static string jH() {
            var obj = aqh[1002];
            if (obj == null)
                obj = aqi(1002, 16449, 7);
            return obj;
        }

        public static string jh() {
            var obj = aqh[1003];
            if (obj == null)
                obj = aqi(1003, 16456, 6);
            return obj;
        }

        public static string jI() {
            var obj = aqh[1004];
            if (obj == null)
                obj = aqi(1004, 16462, 4);
            return obj;
        }

        public static string ji() {
            var obj = aqh[1005];
            if (obj == null)
                obj = aqi(1005, 16466, 8);
            return obj;
        }

        /// <summary>
        /// Slot 1006 takes 3 positions, 16474 to 16476.
        /// </summary>
        public static string jJ() {
            var obj = aqh[1006];
            if (obj == null)
                obj = aqi(1006, 16474, 3);
            return obj;
        }

        public static string jj() {
            var obj = aqh[1007];
            if (obj == null)
                obj = aqi(1007, 16477, 4);
            return obj;
        }

        /// <summary>
        /// jK, jk, jL and jl each take 3 positions back to back for slots 1008 to 1011, from 16481
        /// up to 16492.
        /// </summary>
        public static string jK() {
            var obj = aqh[1008];
            if (obj == null)
                obj = aqi(1008, 16481, 3);
            return obj;
        }

        public static string jk() {
            var obj = aqh[1009];
            if (obj == null)
                obj = aqi(1009, 16484, 3);
            return obj;
        }

        public static string jL() {
            var obj = aqh[1010];
            if (obj == null)
                obj = aqi(1010, 16487, 3);
            return obj;
        }

        public static string jl() {
            var obj = aqh[1011];
            if (obj == null)
                obj = aqi(1011, 16490, 3);
            return obj;
        }

        /// <summary>
        /// jM and jm each take 4 positions: 16493 to 16496 and 16497 to 16500.
        /// </summary>
        public static string jM() {
            var obj = aqh[1012];
            if (obj == null)
                obj = aqi(1012, 16493, 4);
            return obj;
        }

        public static string jm() {
            var obj = aqh[1013];
            if (obj == null)
                obj = aqi(1013, 16497, 4);
            return obj;
        }

        public static string jN() {
            var obj = aqh[1014];
            if (obj == null)
                obj = aqi(1014, 16501, 7);
            return obj;
        }

        /// <summary>
        /// jn, jO, jo, jP and jp all take 3 positions in sequence for slots 1015 to 1019, covering
        /// 16508 up to 16522.
        /// </summary>
        public static string jn() {
            var obj = aqh[1015];
            if (obj == null)
                obj = aqi(1015, 16508, 3);
            return obj;
        }

        public static string jO() {
            var obj = aqh[1016];
            if (obj == null)
                obj = aqi(1016, 16511, 3);
            return obj;
        }

        public static string jo() {
            var obj = aqh[1017];
            if (obj == null)
                obj = aqi(1017, 16514, 3);
            return obj;
        }

        public static string jP() {
            var obj = aqh[1018];
            if (obj == null)
                obj = aqi(1018, 16517, 3);
            return obj;
        }

        public static string jp() {
            var obj = aqh[1019];
            if (obj == null)
                obj = aqi(1019, 16520, 3);
            return obj;
        }

        public static string jQ() {
            var obj = aqh[1020];
            if (obj == null)
                obj = aqi(1020, 16523, 9);
            return obj;
        }

        public static string jq() {
            var obj = aqh[1021];
            if (obj == null)
                obj = aqi(1021, 16532, 6);
            return obj;
        }

        /// <summary>
        /// Slot 1022 covers 40 positions, 16538 to 16577.
        /// </summary>
        public static string jR() {
            var obj = aqh[1022];
            if (obj == null)
                obj = aqi(1022, 16538, 40);
            return obj;
        }

        public static string jr() {
            var obj = aqh[1023];
            if (obj == null)
                obj = aqi(1023, 16578, 15);
            return obj;
        }

        public static string jS() {
            var obj = aqh[1024];
            if (obj == null)
                obj = aqi(1024, 16593, 19);
            return obj;
        }

        public static string js() {
            var obj = aqh[1025];
            if (obj == null)
                obj = aqi(1025, 16612, 15);
            return obj;
        }

        public static string jT() {
            var obj = aqh[1026];
            if (obj == null)
                obj = aqi(1026, 16627, 15);
            return obj;
        }

        /// <summary>
        /// Slot 1027 takes 44 positions from 16642 through 16685.
        /// </summary>
        public static string jt() {
            var obj = aqh[1027];
            if (obj == null)
                obj = aqi(1027, 16642, 44);
            return obj;
        }

        /// <summary>
        /// jU, ju, jV, jv and jW each take 2 positions in turn for slots 1028 to 1032, covering
        /// 16686 up to 16695.
        /// </summary>
        public static string jU() {
            var obj = aqh[1028];
            if (obj == null)
                obj = aqi(1028, 16686, 2);
            return obj;
        }

        public static string ju() {
            var obj = aqh[1029];
            if (obj == null)
                obj = aqi(1029, 16688, 2);
            return obj;
        }

        public static string jV() {
            var obj = aqh[1030];
            if (obj == null)
                obj = aqi(1030, 16690, 2);
            return obj;
        }

        public static string jv() {
            var obj = aqh[1031];
            if (obj == null)
                obj = aqi(1031, 16692, 2);
            return obj;
        }

        public static string jW() {
            var obj = aqh[1032];
            if (obj == null)
                obj = aqi(1032, 16694, 2);
            return obj;
        }

        public static string jw() {
            var obj = aqh[1033];
            if (obj == null)
                obj = aqi(1033, 16696, 17);
            return obj;
        }

        public static string jX() {
            var obj = aqh[1034];
            if (obj == null)
                obj = aqi(1034, 16713, 19);
            return obj;
        }

        /// <summary>
        /// jx and jY both take 22 positions: 16732 to 16753 for slot 1035 and 16754 to 16775 for
        /// slot 1036.
        /// </summary>
        public static string jx() {
            var obj = aqh[1035];
            if (obj == null)
                obj = aqi(1035, 16732, 22);
            return obj;
        }

        public static string jY() {
            var obj = aqh[1036];
            if (obj == null)
                obj = aqi(1036, 16754, 22);
            return obj;
        }

        public static string jy() {
            var obj = aqh[1037];
            if (obj == null)
                obj = aqi(1037, 16776, 13);
            return obj;
        }

        public static string jZ() {
            var obj = aqh[1038];
            if (obj == null)
                obj = aqi(1038, 16789, 10);
            return obj;
        }

        /// <summary>
        /// Slot 1039 covers 32 positions, 16799 to 16830. The capital-K names then start at 16831.
        /// </summary>
        public static string jz() {
            var obj = aqh[1039];
            if (obj == null)
                obj = aqi(1039, 16799, 32);
            return obj;
        }

        /// <summary>
        /// Slot 1040 takes 25 positions, 16831 to 16855.
        /// </summary>
        public static string KA() {
            var obj = aqh[1040];
            if (obj == null)
                obj = aqi(1040, 16831, 25);
            return obj;
        }

        /// <summary>
        /// Slot 1041 covers 32 positions from 16856, and 16856 + 32 = 16888 gives KB's start.
        /// </summary>
        public static string Ka() {
            var obj = aqh[1041];
            if (obj == null)
                obj = aqi(1041, 16856, 32);
            return obj;
        }

        public static string KB() {
            var obj = aqh[1042];
            if (obj == null)
                obj = aqi(1042, 16888, 24);
            return obj;
        }

        public static string Kb() {
            var obj = aqh[1043];
            if (obj == null)
                obj = aqi(1043, 16912, 18);
            return obj;
        }

        /// <summary>
        /// Slot 1044 takes 31 positions, 16930 to 16960.
        /// </summary>
        public static string KC() {
            var obj = aqh[1044];
            if (obj == null)
                obj = aqi(1044, 16930, 31);
            return obj;
        }

        public static string Kc() {
            var obj = aqh[1045];
            if (obj == null)
                obj = aqi(1045, 16961, 21);
            return obj;
        }

        public static string KD() {
            var obj = aqh[1046];
            if (obj == null)
                obj = aqi(1046, 16982, 20);
            return obj;
        }

        public static string Kd() {
            var obj = aqh[1047];
            if (obj == null)
                obj = aqi(1047, 17002, 19);
            return obj;
        }

        /// <summary>
        /// Slot 1048 covers 24 positions, 17021 to 17044.
        /// </summary>
        public static string KE() {
            var obj = aqh[1048];
            if (obj == null)
                obj = aqi(1048, 17021, 24);
            return obj;
        }

        public static string Ke() {
            var obj = aqh[1049];
            if (obj == null)
                obj = aqi(1049, 17045, 21);
            return obj;
        }

        public static string KF() {
            var obj = aqh[1050];
            if (obj == null)
                obj = aqi(1050, 17066, 18);
            return obj;
        }

        /// <summary>
        /// Kf and KG each take 6 positions: 17084 to 17089 for slot 1051 and 17090 to 17095 for
        /// slot 1052.
        /// </summary>
        public static string Kf() {
            var obj = aqh[1051];
            if (obj == null)
                obj = aqi(1051, 17084, 6);
            return obj;
        }

        public static string KG() {
            var obj = aqh[1052];
            if (obj == null)
                obj = aqi(1052, 17090, 6);
            return obj;
        }

        /// <summary>
        /// Kg and KH each take 30 positions in a row: 17096 to 17125 and 17126 to 17155.
        /// </summary>
        public static string Kg() {
            var obj = aqh[1053];
            if (obj == null)
                obj = aqi(1053, 17096, 30);
            return obj;
        }

        public static string KH() {
            var obj = aqh[1054];
            if (obj == null)
                obj = aqi(1054, 17126, 30);
            return obj;
        }

        public static string Kh() {
            var obj = aqh[1055];
            if (obj == null)
                obj = aqi(1055, 17156, 20);
            return obj;
        }

        public static string KI() {
            var obj = aqh[1056];
            if (obj == null)
                obj = aqi(1056, 17176, 18);
            return obj;
        }

        /// <summary>
        /// Slot 1057 covers another 30 positions, 17194 to 17223.
        /// </summary>
        public static string Ki() {
            var obj = aqh[1057];
            if (obj == null)
                obj = aqi(1057, 17194, 30);
            return obj;
        }

        /// <summary>
        /// Slot 1058 takes 12 positions, 17224 to 17235.
        /// </summary>
        public static string KJ() {
            var obj = aqh[1058];
            if (obj == null)
                obj = aqi(1058, 17224, 12);
            return obj;
        }

        /// <summary>
        /// Slot 1059 covers 25 positions, 17236 to 17260.
        /// </summary>
        public static string Kj() {
            var obj = aqh[1059];
            if (obj == null)
                obj = aqi(1059, 17236, 25);
            return obj;
        }

        /// <summary>
        /// Highest slot and last range in this run: 19 positions from 17261, ending at 17279. The
        /// whole span from 12406 therefore covers 17280 - 12406 = 4874 positions across slots 710
        /// to 1060.
        /// </summary>
        public static string KK() {
            var obj = aqh[1060];
            if (obj == null)
                obj = aqi(1060, 17261, 19);
            return obj;
        }
    }
}
