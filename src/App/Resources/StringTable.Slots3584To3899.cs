/*
 * Serves slots 3584 to 3899 of StringTable, with one static accessor per slot. Each accessor reads
 * CachedStrings at its own index. Only when that element is null does it return the result of
 * DecodeString, called with the same index and two more integer literals. Across the 316
 * accessors, each call's second integer equals the previous call's second integer plus its third.
 * The chain starts at 153726 and ends at 168959 + 27 = 168986, so the third integers sum to 15260.
 * The accessors use no state besides the CachedStrings array, and they call no method besides
 * DecodeString.
 */
namespace App.Resources;

internal partial class StringTable
{
    /// <summary>
    /// StringAt3584 opens the chain with 153726, the lowest second argument in this file. Adding
    /// its third argument gives 153726 + 11 = 153737, which is the second argument of StringAt3585.
    /// </summary>
    public static string StringAt3584()
    {
        // The ?? operator evaluates DecodeString only when CachedStrings[3584] is null. A non-null
        // element is returned directly, and DecodeString is not called at all in that case.
        return CachedStrings[3584] ?? DecodeString(3584, 153726, 11);
    }

    /// <summary>
    /// Slot 3585 starts at 153737, which is 153726 + 11 carried over from slot 3584. Adding its own
    /// 23 gives 153760, which it hands on to slot 3586.
    /// </summary>
    public static string StringAt3585()
    {
        return CachedStrings[3585] ?? DecodeString(3585, 153737, 23);
    }

    public static string StringAt3586()
    {
        // The number 3586 appears three times: in the method name, as the array index and as
        // DecodeString's first argument. All three must change together if the slot is ever
        // renumbered.
        return CachedStrings[3586] ?? DecodeString(3586, 153760, 45);
    }

    public static string StringAt3587()
    {
        // A third argument of 156 gives 153805 + 156 = 153961, which is exactly the second
        // argument StringAt3588 uses.
        return CachedStrings[3587] ?? DecodeString(3587, 153805, 156);
    }

    public static string StringAt3588()
    {
        return CachedStrings[3588] ?? DecodeString(3588, 153961, 76);
    }

    public static string StringAt3589()
    {
        // Here 154037 + 186 = 154223, the value slot 3590 starts from. Changing 186 without
        // shifting every later second argument would break the back-to-back pattern these calls
        // follow.
        return CachedStrings[3589] ?? DecodeString(3589, 154037, 186);
    }

    public static string StringAt3590()
    {
        return CachedStrings[3590] ?? DecodeString(3590, 154223, 155);
    }

    public static string StringAt3591()
    {
        return CachedStrings[3591] ?? DecodeString(3591, 154378, 109);
    }

    /// <summary>
    /// Slot 3592 gives 154487 + 145 = 154632. The same third argument, 145, reappears in slots 3673
    /// and 3741, each time from a different second argument.
    /// </summary>
    public static string StringAt3592()
    {
        return CachedStrings[3592] ?? DecodeString(3592, 154487, 145);
    }

    public static string StringAt3593()
    {
        // Even a small third argument advances the chain: 154632 + 8 = 154640 is the start of slot
        // 3594.
        return CachedStrings[3593] ?? DecodeString(3593, 154632, 8);
    }

    public static string StringAt3594()
    {
        return CachedStrings[3594] ?? DecodeString(3594, 154640, 68);
    }

    public static string StringAt3595()
    {
        // Nothing in these accessors writes to CachedStrings. Whether a later call for slot 3595
        // still reaches DecodeString therefore depends only on whether something else has set that
        // element.
        return CachedStrings[3595] ?? DecodeString(3595, 154708, 122);
    }

    public static string StringAt3596()
    {
        return CachedStrings[3596] ?? DecodeString(3596, 154830, 52);
    }

    public static string StringAt3597()
    {
        return CachedStrings[3597] ?? DecodeString(3597, 154882, 117);
    }

    public static string StringAt3598()
    {
        return CachedStrings[3598] ?? DecodeString(3598, 154999, 80);
    }

    public static string StringAt3599()
    {
        return CachedStrings[3599] ?? DecodeString(3599, 155079, 46);
    }

    public static string StringAt3600()
    {
        // Slots 3600 to 3603 form a run of short entries. From 155125 the values step by 10, 8 and
        // 10 to 155135, 155143 and 155153.
        return CachedStrings[3600] ?? DecodeString(3600, 155125, 10);
    }

    public static string StringAt3601()
    {
        return CachedStrings[3601] ?? DecodeString(3601, 155135, 8);
    }

    public static string StringAt3602()
    {
        return CachedStrings[3602] ?? DecodeString(3602, 155143, 10);
    }

    public static string StringAt3603()
    {
        // Slot 3603 has a third argument of 3, so 155153 + 3 = 155156 becomes the second argument
        // of slot 3604.
        return CachedStrings[3603] ?? DecodeString(3603, 155153, 3);
    }

    public static string StringAt3604()
    {
        return CachedStrings[3604] ?? DecodeString(3604, 155156, 7);
    }

    public static string StringAt3605()
    {
        return CachedStrings[3605] ?? DecodeString(3605, 155163, 116);
    }

    public static string StringAt3606()
    {
        // 155279 + 177 = 155456, which matches the second argument of slot 3607.
        return CachedStrings[3606] ?? DecodeString(3606, 155279, 177);
    }

    public static string StringAt3607()
    {
        return CachedStrings[3607] ?? DecodeString(3607, 155456, 51);
    }

    public static string StringAt3608()
    {
        return CachedStrings[3608] ?? DecodeString(3608, 155507, 78);
    }

    public static string StringAt3609()
    {
        return CachedStrings[3609] ?? DecodeString(3609, 155585, 9);
    }

    public static string StringAt3610()
    {
        // Slot 3610 adds 160 to 155594 and reaches 155754, the start of slot 3611.
        return CachedStrings[3610] ?? DecodeString(3610, 155594, 160);
    }

    public static string StringAt3611()
    {
        return CachedStrings[3611] ?? DecodeString(3611, 155754, 148);
    }

    public static string StringAt3612()
    {
        return CachedStrings[3612] ?? DecodeString(3612, 155902, 28);
    }

    public static string StringAt3613()
    {
        return CachedStrings[3613] ?? DecodeString(3613, 155930, 18);
    }

    public static string StringAt3614()
    {
        return CachedStrings[3614] ?? DecodeString(3614, 155948, 87);
    }

    public static string StringAt3615()
    {
        return CachedStrings[3615] ?? DecodeString(3615, 156035, 50);
    }

    public static string StringAt3616()
    {
        return CachedStrings[3616] ?? DecodeString(3616, 156085, 14);
    }

    public static string StringAt3617()
    {
        return CachedStrings[3617] ?? DecodeString(3617, 156099, 35);
    }

    public static string StringAt3618()
    {
        return CachedStrings[3618] ?? DecodeString(3618, 156134, 8);
    }

    public static string StringAt3619()
    {
        return CachedStrings[3619] ?? DecodeString(3619, 156142, 72);
    }

    public static string StringAt3620()
    {
        // The third argument of 183 moves the chain from 156214 to 156397.
        return CachedStrings[3620] ?? DecodeString(3620, 156214, 183);
    }

    public static string StringAt3621()
    {
        // Slots 3621 and 3624 both pass 147 as the third argument but start at different points.
        // 156397 + 147 = 156544 and 156705 + 147 = 156852.
        return CachedStrings[3621] ?? DecodeString(3621, 156397, 147);
    }

    public static string StringAt3622()
    {
        return CachedStrings[3622] ?? DecodeString(3622, 156544, 38);
    }

    public static string StringAt3623()
    {
        return CachedStrings[3623] ?? DecodeString(3623, 156582, 123);
    }

    public static string StringAt3624()
    {
        return CachedStrings[3624] ?? DecodeString(3624, 156705, 147);
    }

    public static string StringAt3625()
    {
        return CachedStrings[3625] ?? DecodeString(3625, 156852, 38);
    }

    public static string StringAt3626()
    {
        // 327 is the second-largest third argument in this file. It spans 156890 + 327 = 157217,
        // where slot 3627 begins.
        return CachedStrings[3626] ?? DecodeString(3626, 156890, 327);
    }

    public static string StringAt3627()
    {
        return CachedStrings[3627] ?? DecodeString(3627, 157217, 30);
    }

    public static string StringAt3628()
    {
        return CachedStrings[3628] ?? DecodeString(3628, 157247, 139);
    }

    public static string StringAt3629()
    {
        return CachedStrings[3629] ?? DecodeString(3629, 157386, 134);
    }

    public static string StringAt3630()
    {
        return CachedStrings[3630] ?? DecodeString(3630, 157520, 75);
    }

    public static string StringAt3631()
    {
        // Slot 3631 adds 285 to 157595, reaching 157880 for slot 3632.
        return CachedStrings[3631] ?? DecodeString(3631, 157595, 285);
    }

    public static string StringAt3632()
    {
        return CachedStrings[3632] ?? DecodeString(3632, 157880, 44);
    }

    public static string StringAt3633()
    {
        // An exception thrown by DecodeString leaves the accessor unchanged and reaches the
        // caller, because nothing here catches it.
        return CachedStrings[3633] ?? DecodeString(3633, 157924, 108);
    }

    public static string StringAt3634()
    {
        return CachedStrings[3634] ?? DecodeString(3634, 158032, 105);
    }

    public static string StringAt3635()
    {
        // 158137 + 8 = 158145, the second argument of slot 3636.
        return CachedStrings[3635] ?? DecodeString(3635, 158137, 8);
    }

    public static string StringAt3636()
    {
        return CachedStrings[3636] ?? DecodeString(3636, 158145, 129);
    }

    public static string StringAt3637()
    {
        return CachedStrings[3637] ?? DecodeString(3637, 158274, 138);
    }

    public static string StringAt3638()
    {
        return CachedStrings[3638] ?? DecodeString(3638, 158412, 110);
    }

    public static string StringAt3639()
    {
        return CachedStrings[3639] ?? DecodeString(3639, 158522, 12);
    }

    public static string StringAt3640()
    {
        return CachedStrings[3640] ?? DecodeString(3640, 158534, 39);
    }

    public static string StringAt3641()
    {
        return CachedStrings[3641] ?? DecodeString(3641, 158573, 56);
    }

    public static string StringAt3642()
    {
        return CachedStrings[3642] ?? DecodeString(3642, 158629, 19);
    }

    public static string StringAt3643()
    {
        return CachedStrings[3643] ?? DecodeString(3643, 158648, 18);
    }

    public static string StringAt3644()
    {
        return CachedStrings[3644] ?? DecodeString(3644, 158666, 33);
    }

    public static string StringAt3645()
    {
        return CachedStrings[3645] ?? DecodeString(3645, 158699, 17);
    }

    public static string StringAt3646()
    {
        // Slots 3646 and 3665 both use 88: 158716 + 88 = 158804 and 160049 + 88 = 160137. Each
        // result is the next slot's second argument.
        return CachedStrings[3646] ?? DecodeString(3646, 158716, 88);
    }

    public static string StringAt3647()
    {
        return CachedStrings[3647] ?? DecodeString(3647, 158804, 79);
    }

    public static string StringAt3648()
    {
        return CachedStrings[3648] ?? DecodeString(3648, 158883, 37);
    }

    public static string StringAt3649()
    {
        return CachedStrings[3649] ?? DecodeString(3649, 158920, 67);
    }

    public static string StringAt3650()
    {
        return CachedStrings[3650] ?? DecodeString(3650, 158987, 83);
    }

    public static string StringAt3651()
    {
        return CachedStrings[3651] ?? DecodeString(3651, 159070, 59);
    }

    public static string StringAt3652()
    {
        // Slot 3652 shares the third argument 109 with slot 3591. Here 159129 + 109 = 159238 feeds
        // slot 3653.
        return CachedStrings[3652] ?? DecodeString(3652, 159129, 109);
    }

    public static string StringAt3653()
    {
        return CachedStrings[3653] ?? DecodeString(3653, 159238, 35);
    }

    public static string StringAt3654()
    {
        return CachedStrings[3654] ?? DecodeString(3654, 159273, 89);
    }

    public static string StringAt3655()
    {
        return CachedStrings[3655] ?? DecodeString(3655, 159362, 55);
    }

    public static string StringAt3656()
    {
        return CachedStrings[3656] ?? DecodeString(3656, 159417, 21);
    }

    public static string StringAt3657()
    {
        return CachedStrings[3657] ?? DecodeString(3657, 159438, 74);
    }

    public static string StringAt3658()
    {
        return CachedStrings[3658] ?? DecodeString(3658, 159512, 68);
    }

    public static string StringAt3659()
    {
        return CachedStrings[3659] ?? DecodeString(3659, 159580, 98);
    }

    public static string StringAt3660()
    {
        return CachedStrings[3660] ?? DecodeString(3660, 159678, 69);
    }

    public static string StringAt3661()
    {
        return CachedStrings[3661] ?? DecodeString(3661, 159747, 37);
    }

    public static string StringAt3662()
    {
        // 159784 + 93 = 159877, which is exactly where StringAt3663 starts.
        return CachedStrings[3662] ?? DecodeString(3662, 159784, 93);
    }

    public static string StringAt3663()
    {
        return CachedStrings[3663] ?? DecodeString(3663, 159877, 116);
    }

    public static string StringAt3664()
    {
        return CachedStrings[3664] ?? DecodeString(3664, 159993, 56);
    }

    public static string StringAt3665()
    {
        return CachedStrings[3665] ?? DecodeString(3665, 160049, 88);
    }

    public static string StringAt3666()
    {
        return CachedStrings[3666] ?? DecodeString(3666, 160137, 47);
    }

    public static string StringAt3667()
    {
        return CachedStrings[3667] ?? DecodeString(3667, 160184, 72);
    }

    public static string StringAt3668()
    {
        return CachedStrings[3668] ?? DecodeString(3668, 160256, 77);
    }

    public static string StringAt3669()
    {
        return CachedStrings[3669] ?? DecodeString(3669, 160333, 40);
    }

    public static string StringAt3670()
    {
        return CachedStrings[3670] ?? DecodeString(3670, 160373, 18);
    }

    public static string StringAt3671()
    {
        return CachedStrings[3671] ?? DecodeString(3671, 160391, 15);
    }

    public static string StringAt3672()
    {
        return CachedStrings[3672] ?? DecodeString(3672, 160406, 62);
    }

    public static string StringAt3673()
    {
        // Slot 3673 moves from 160468 to 160613 by adding 145.
        return CachedStrings[3673] ?? DecodeString(3673, 160468, 145);
    }

    public static string StringAt3674()
    {
        return CachedStrings[3674] ?? DecodeString(3674, 160613, 35);
    }

    public static string StringAt3675()
    {
        return CachedStrings[3675] ?? DecodeString(3675, 160648, 20);
    }

    public static string StringAt3676()
    {
        return CachedStrings[3676] ?? DecodeString(3676, 160668, 41);
    }

    public static string StringAt3677()
    {
        return CachedStrings[3677] ?? DecodeString(3677, 160709, 51);
    }

    public static string StringAt3678()
    {
        return CachedStrings[3678] ?? DecodeString(3678, 160760, 37);
    }

    public static string StringAt3679()
    {
        return CachedStrings[3679] ?? DecodeString(3679, 160797, 71);
    }

    public static string StringAt3680()
    {
        return CachedStrings[3680] ?? DecodeString(3680, 160868, 65);
    }

    public static string StringAt3681()
    {
        return CachedStrings[3681] ?? DecodeString(3681, 160933, 26);
    }

    public static string StringAt3682()
    {
        return CachedStrings[3682] ?? DecodeString(3682, 160959, 81);
    }

    public static string StringAt3683()
    {
        return CachedStrings[3683] ?? DecodeString(3683, 161040, 33);
    }

    public static string StringAt3684()
    {
        return CachedStrings[3684] ?? DecodeString(3684, 161073, 43);
    }

    public static string StringAt3685()
    {
        // Slots 3685 and 3686 each add 42, giving equal steps: 161116 to 161158, then 161158 to
        // 161200.
        return CachedStrings[3685] ?? DecodeString(3685, 161116, 42);
    }

    public static string StringAt3686()
    {
        return CachedStrings[3686] ?? DecodeString(3686, 161158, 42);
    }

    public static string StringAt3687()
    {
        return CachedStrings[3687] ?? DecodeString(3687, 161200, 69);
    }

    public static string StringAt3688()
    {
        return CachedStrings[3688] ?? DecodeString(3688, 161269, 105);
    }

    public static string StringAt3689()
    {
        return CachedStrings[3689] ?? DecodeString(3689, 161374, 26);
    }

    public static string StringAt3690()
    {
        // Slot 3690 adds 5: 161400 + 5 = 161405 for slot 3691.
        return CachedStrings[3690] ?? DecodeString(3690, 161400, 5);
    }

    public static string StringAt3691()
    {
        return CachedStrings[3691] ?? DecodeString(3691, 161405, 78);
    }

    public static string StringAt3692()
    {
        // 161483 + 138 = 161621. Slot 3637 also uses 138, but from 158274 it reaches 158412.
        return CachedStrings[3692] ?? DecodeString(3692, 161483, 138);
    }

    public static string StringAt3693()
    {
        return CachedStrings[3693] ?? DecodeString(3693, 161621, 12);
    }

    public static string StringAt3694()
    {
        return CachedStrings[3694] ?? DecodeString(3694, 161633, 24);
    }

    public static string StringAt3695()
    {
        return CachedStrings[3695] ?? DecodeString(3695, 161657, 25);
    }

    public static string StringAt3696()
    {
        return CachedStrings[3696] ?? DecodeString(3696, 161682, 67);
    }

    public static string StringAt3697()
    {
        return CachedStrings[3697] ?? DecodeString(3697, 161749, 12);
    }

    public static string StringAt3698()
    {
        return CachedStrings[3698] ?? DecodeString(3698, 161761, 13);
    }

    public static string StringAt3699()
    {
        return CachedStrings[3699] ?? DecodeString(3699, 161774, 16);
    }

    public static string StringAt3700()
    {
        return CachedStrings[3700] ?? DecodeString(3700, 161790, 13);
    }

    public static string StringAt3701()
    {
        return CachedStrings[3701] ?? DecodeString(3701, 161803, 41);
    }

    public static string StringAt3702()
    {
        return CachedStrings[3702] ?? DecodeString(3702, 161844, 89);
    }

    public static string StringAt3703()
    {
        return CachedStrings[3703] ?? DecodeString(3703, 161933, 22);
    }

    public static string StringAt3704()
    {
        return CachedStrings[3704] ?? DecodeString(3704, 161955, 31);
    }

    public static string StringAt3705()
    {
        // Slot 3705 adds 154 to 161986, which gives 162140 for slot 3706.
        return CachedStrings[3705] ?? DecodeString(3705, 161986, 154);
    }

    public static string StringAt3706()
    {
        return CachedStrings[3706] ?? DecodeString(3706, 162140, 33);
    }

    public static string StringAt3707()
    {
        // 407 is the largest third argument in this file. The chain jumps from 162173 to 162580 at
        // this slot.
        return CachedStrings[3707] ?? DecodeString(3707, 162173, 407);
    }

    public static string StringAt3708()
    {
        return CachedStrings[3708] ?? DecodeString(3708, 162580, 16);
    }

    public static string StringAt3709()
    {
        // With a third argument of 2, slot 3709 moves only from 162596 to 162598.
        return CachedStrings[3709] ?? DecodeString(3709, 162596, 2);
    }

    public static string StringAt3710()
    {
        return CachedStrings[3710] ?? DecodeString(3710, 162598, 61);
    }

    public static string StringAt3711()
    {
        return CachedStrings[3711] ?? DecodeString(3711, 162659, 44);
    }

    public static string StringAt3712()
    {
        // Slot 3712 adds 208, taking the chain from 162703 to 162911.
        return CachedStrings[3712] ?? DecodeString(3712, 162703, 208);
    }

    public static string StringAt3713()
    {
        return CachedStrings[3713] ?? DecodeString(3713, 162911, 115);
    }

    public static string StringAt3714()
    {
        return CachedStrings[3714] ?? DecodeString(3714, 163026, 64);
    }

    public static string StringAt3715()
    {
        return CachedStrings[3715] ?? DecodeString(3715, 163090, 17);
    }

    public static string StringAt3716()
    {
        return CachedStrings[3716] ?? DecodeString(3716, 163107, 51);
    }

    public static string StringAt3717()
    {
        return CachedStrings[3717] ?? DecodeString(3717, 163158, 50);
    }

    public static string StringAt3718()
    {
        // 163208 + 126 = 163334, the second argument of StringAt3719.
        return CachedStrings[3718] ?? DecodeString(3718, 163208, 126);
    }

    public static string StringAt3719()
    {
        return CachedStrings[3719] ?? DecodeString(3719, 163334, 60);
    }

    public static string StringAt3720()
    {
        return CachedStrings[3720] ?? DecodeString(3720, 163394, 36);
    }

    public static string StringAt3721()
    {
        return CachedStrings[3721] ?? DecodeString(3721, 163430, 32);
    }

    public static string StringAt3722()
    {
        return CachedStrings[3722] ?? DecodeString(3722, 163462, 86);
    }

    public static string StringAt3723()
    {
        return CachedStrings[3723] ?? DecodeString(3723, 163548, 35);
    }

    public static string StringAt3724()
    {
        // Slot 3724 gives 163583 + 148 = 163731. Slot 3611 also passes 148.
        return CachedStrings[3724] ?? DecodeString(3724, 163583, 148);
    }

    public static string StringAt3725()
    {
        return CachedStrings[3725] ?? DecodeString(3725, 163731, 20);
    }

    public static string StringAt3726()
    {
        return CachedStrings[3726] ?? DecodeString(3726, 163751, 22);
    }

    public static string StringAt3727()
    {
        return CachedStrings[3727] ?? DecodeString(3727, 163773, 23);
    }

    public static string StringAt3728()
    {
        return CachedStrings[3728] ?? DecodeString(3728, 163796, 10);
    }

    public static string StringAt3729()
    {
        // Slots 3728 to 3732 add 10, 7, 9, 11 and 9 in turn. This moves the chain from 163796 to
        // 163842, a total of 46.
        return CachedStrings[3729] ?? DecodeString(3729, 163806, 7);
    }

    public static string StringAt3730()
    {
        return CachedStrings[3730] ?? DecodeString(3730, 163813, 9);
    }

    public static string StringAt3731()
    {
        return CachedStrings[3731] ?? DecodeString(3731, 163822, 11);
    }

    public static string StringAt3732()
    {
        return CachedStrings[3732] ?? DecodeString(3732, 163833, 9);
    }

    public static string StringAt3733()
    {
        return CachedStrings[3733] ?? DecodeString(3733, 163842, 70);
    }

    public static string StringAt3734()
    {
        return CachedStrings[3734] ?? DecodeString(3734, 163912, 35);
    }

    public static string StringAt3735()
    {
        return CachedStrings[3735] ?? DecodeString(3735, 163947, 12);
    }

    public static string StringAt3736()
    {
        return CachedStrings[3736] ?? DecodeString(3736, 163959, 10);
    }

    public static string StringAt3737()
    {
        return CachedStrings[3737] ?? DecodeString(3737, 163969, 66);
    }

    public static string StringAt3738()
    {
        return CachedStrings[3738] ?? DecodeString(3738, 164035, 8);
    }

    public static string StringAt3739()
    {
        return CachedStrings[3739] ?? DecodeString(3739, 164043, 32);
    }

    public static string StringAt3740()
    {
        return CachedStrings[3740] ?? DecodeString(3740, 164075, 26);
    }

    public static string StringAt3741()
    {
        // 164101 + 145 = 164246, the third time 145 appears as a third argument in this range.
        return CachedStrings[3741] ?? DecodeString(3741, 164101, 145);
    }

    public static string StringAt3742()
    {
        return CachedStrings[3742] ?? DecodeString(3742, 164246, 31);
    }

    public static string StringAt3743()
    {
        return CachedStrings[3743] ?? DecodeString(3743, 164277, 56);
    }

    public static string StringAt3744()
    {
        return CachedStrings[3744] ?? DecodeString(3744, 164333, 77);
    }

    public static string StringAt3745()
    {
        return CachedStrings[3745] ?? DecodeString(3745, 164410, 75);
    }

    public static string StringAt3746()
    {
        return CachedStrings[3746] ?? DecodeString(3746, 164485, 30);
    }

    public static string StringAt3747()
    {
        return CachedStrings[3747] ?? DecodeString(3747, 164515, 48);
    }

    public static string StringAt3748()
    {
        return CachedStrings[3748] ?? DecodeString(3748, 164563, 8);
    }

    public static string StringAt3749()
    {
        // Slot 3749 adds 2: 164571 + 2 = 164573.
        return CachedStrings[3749] ?? DecodeString(3749, 164571, 2);
    }

    public static string StringAt3750()
    {
        // A third argument of 1, the smallest used here, takes slot 3750 from 164573 to 164574.
        // Slot 3787 passes 1 as well.
        return CachedStrings[3750] ?? DecodeString(3750, 164573, 1);
    }

    public static string StringAt3751()
    {
        // 164574 + 4 = 164578, where slot 3752 starts.
        return CachedStrings[3751] ?? DecodeString(3751, 164574, 4);
    }

    public static string StringAt3752()
    {
        return CachedStrings[3752] ?? DecodeString(3752, 164578, 11);
    }

    public static string StringAt3753()
    {
        return CachedStrings[3753] ?? DecodeString(3753, 164589, 8);
    }

    public static string StringAt3754()
    {
        return CachedStrings[3754] ?? DecodeString(3754, 164597, 13);
    }

    public static string StringAt3755()
    {
        return CachedStrings[3755] ?? DecodeString(3755, 164610, 3);
    }

    public static string StringAt3756()
    {
        return CachedStrings[3756] ?? DecodeString(3756, 164613, 12);
    }

    public static string StringAt3757()
    {
        return CachedStrings[3757] ?? DecodeString(3757, 164625, 8);
    }

    public static string StringAt3758()
    {
        return CachedStrings[3758] ?? DecodeString(3758, 164633, 13);
    }

    public static string StringAt3759()
    {
        return CachedStrings[3759] ?? DecodeString(3759, 164646, 12);
    }

    public static string StringAt3760()
    {
        return CachedStrings[3760] ?? DecodeString(3760, 164658, 11);
    }

    public static string StringAt3761()
    {
        return CachedStrings[3761] ?? DecodeString(3761, 164669, 13);
    }

    public static string StringAt3762()
    {
        // Slot 3762 adds 5: 164682 + 5 = 164687.
        return CachedStrings[3762] ?? DecodeString(3762, 164682, 5);
    }

    public static string StringAt3763()
    {
        return CachedStrings[3763] ?? DecodeString(3763, 164687, 3);
    }

    public static string StringAt3764()
    {
        return CachedStrings[3764] ?? DecodeString(3764, 164690, 4);
    }

    public static string StringAt3765()
    {
        return CachedStrings[3765] ?? DecodeString(3765, 164694, 9);
    }

    public static string StringAt3766()
    {
        return CachedStrings[3766] ?? DecodeString(3766, 164703, 5);
    }

    public static string StringAt3767()
    {
        return CachedStrings[3767] ?? DecodeString(3767, 164708, 12);
    }

    public static string StringAt3768()
    {
        return CachedStrings[3768] ?? DecodeString(3768, 164720, 16);
    }

    public static string StringAt3769()
    {
        return CachedStrings[3769] ?? DecodeString(3769, 164736, 10);
    }

    public static string StringAt3770()
    {
        return CachedStrings[3770] ?? DecodeString(3770, 164746, 8);
    }

    public static string StringAt3771()
    {
        return CachedStrings[3771] ?? DecodeString(3771, 164754, 46);
    }

    public static string StringAt3772()
    {
        // Slots 3772 and 3773 each add 6, so the chain runs 164800, 164806, 164812.
        return CachedStrings[3772] ?? DecodeString(3772, 164800, 6);
    }

    public static string StringAt3773()
    {
        return CachedStrings[3773] ?? DecodeString(3773, 164806, 6);
    }

    public static string StringAt3774()
    {
        return CachedStrings[3774] ?? DecodeString(3774, 164812, 37);
    }

    public static string StringAt3775()
    {
        return CachedStrings[3775] ?? DecodeString(3775, 164849, 8);
    }

    public static string StringAt3776()
    {
        return CachedStrings[3776] ?? DecodeString(3776, 164857, 88);
    }

    public static string StringAt3777()
    {
        return CachedStrings[3777] ?? DecodeString(3777, 164945, 14);
    }

    public static string StringAt3778()
    {
        return CachedStrings[3778] ?? DecodeString(3778, 164959, 21);
    }

    public static string StringAt3779()
    {
        return CachedStrings[3779] ?? DecodeString(3779, 164980, 42);
    }

    public static string StringAt3780()
    {
        // 165022 + 110 = 165132. Slot 3638 also uses 110, starting from 158412.
        return CachedStrings[3780] ?? DecodeString(3780, 165022, 110);
    }

    public static string StringAt3781()
    {
        return CachedStrings[3781] ?? DecodeString(3781, 165132, 15);
    }

    public static string StringAt3782()
    {
        return CachedStrings[3782] ?? DecodeString(3782, 165147, 7);
    }

    public static string StringAt3783()
    {
        // Slot 3783 adds 244, the third-largest third argument here, moving from 165154 to 165398.
        return CachedStrings[3783] ?? DecodeString(3783, 165154, 244);
    }

    public static string StringAt3784()
    {
        return CachedStrings[3784] ?? DecodeString(3784, 165398, 33);
    }

    public static string StringAt3785()
    {
        return CachedStrings[3785] ?? DecodeString(3785, 165431, 39);
    }

    public static string StringAt3786()
    {
        return CachedStrings[3786] ?? DecodeString(3786, 165470, 3);
    }

    public static string StringAt3787()
    {
        // Like slot 3750, slot 3787 passes 1: 165473 + 1 = 165474.
        return CachedStrings[3787] ?? DecodeString(3787, 165473, 1);
    }

    public static string StringAt3788()
    {
        return CachedStrings[3788] ?? DecodeString(3788, 165474, 43);
    }

    public static string StringAt3789()
    {
        // Slots 3789 and 3790 each add 4, so the chain runs 165517, 165521, 165525.
        return CachedStrings[3789] ?? DecodeString(3789, 165517, 4);
    }

    public static string StringAt3790()
    {
        return CachedStrings[3790] ?? DecodeString(3790, 165521, 4);
    }

    public static string StringAt3791()
    {
        return CachedStrings[3791] ?? DecodeString(3791, 165525, 48);
    }

    public static string StringAt3792()
    {
        return CachedStrings[3792] ?? DecodeString(3792, 165573, 14);
    }

    public static string StringAt3793()
    {
        return CachedStrings[3793] ?? DecodeString(3793, 165587, 42);
    }

    public static string StringAt3794()
    {
        return CachedStrings[3794] ?? DecodeString(3794, 165629, 80);
    }

    public static string StringAt3795()
    {
        return CachedStrings[3795] ?? DecodeString(3795, 165709, 59);
    }

    public static string StringAt3796()
    {
        return CachedStrings[3796] ?? DecodeString(3796, 165768, 52);
    }

    public static string StringAt3797()
    {
        return CachedStrings[3797] ?? DecodeString(3797, 165820, 55);
    }

    public static string StringAt3798()
    {
        return CachedStrings[3798] ?? DecodeString(3798, 165875, 12);
    }

    public static string StringAt3799()
    {
        return CachedStrings[3799] ?? DecodeString(3799, 165887, 18);
    }

    public static string StringAt3800()
    {
        // 165905 + 4 = 165909, the second argument of slot 3801.
        return CachedStrings[3800] ?? DecodeString(3800, 165905, 4);
    }

    public static string StringAt3801()
    {
        return CachedStrings[3801] ?? DecodeString(3801, 165909, 23);
    }

    public static string StringAt3802()
    {
        return CachedStrings[3802] ?? DecodeString(3802, 165932, 50);
    }

    public static string StringAt3803()
    {
        return CachedStrings[3803] ?? DecodeString(3803, 165982, 3);
    }

    public static string StringAt3804()
    {
        return CachedStrings[3804] ?? DecodeString(3804, 165985, 8);
    }

    public static string StringAt3805()
    {
        return CachedStrings[3805] ?? DecodeString(3805, 165993, 4);
    }

    public static string StringAt3806()
    {
        return CachedStrings[3806] ?? DecodeString(3806, 165997, 23);
    }

    public static string StringAt3807()
    {
        return CachedStrings[3807] ?? DecodeString(3807, 166020, 16);
    }

    public static string StringAt3808()
    {
        // Slot 3808 adds 84 to 166036 and reaches 166120.
        return CachedStrings[3808] ?? DecodeString(3808, 166036, 84);
    }

    public static string StringAt3809()
    {
        return CachedStrings[3809] ?? DecodeString(3809, 166120, 19);
    }

    public static string StringAt3810()
    {
        return CachedStrings[3810] ?? DecodeString(3810, 166139, 27);
    }

    public static string StringAt3811()
    {
        return CachedStrings[3811] ?? DecodeString(3811, 166166, 80);
    }

    public static string StringAt3812()
    {
        return CachedStrings[3812] ?? DecodeString(3812, 166246, 14);
    }

    public static string StringAt3813()
    {
        return CachedStrings[3813] ?? DecodeString(3813, 166260, 11);
    }

    public static string StringAt3814()
    {
        // Slots 3814 and 3815 each pass 10, so the chain steps 166271, 166281, 166291.
        return CachedStrings[3814] ?? DecodeString(3814, 166271, 10);
    }

    public static string StringAt3815()
    {
        return CachedStrings[3815] ?? DecodeString(3815, 166281, 10);
    }

    public static string StringAt3816()
    {
        return CachedStrings[3816] ?? DecodeString(3816, 166291, 20);
    }

    public static string StringAt3817()
    {
        return CachedStrings[3817] ?? DecodeString(3817, 166311, 59);
    }

    public static string StringAt3818()
    {
        return CachedStrings[3818] ?? DecodeString(3818, 166370, 36);
    }

    public static string StringAt3819()
    {
        return CachedStrings[3819] ?? DecodeString(3819, 166406, 99);
    }

    public static string StringAt3820()
    {
        return CachedStrings[3820] ?? DecodeString(3820, 166505, 13);
    }

    public static string StringAt3821()
    {
        return CachedStrings[3821] ?? DecodeString(3821, 166518, 20);
    }

    public static string StringAt3822()
    {
        // 166538 + 120 = 166658. Slot 3841 also adds 120, going from 167063 to 167183.
        return CachedStrings[3822] ?? DecodeString(3822, 166538, 120);
    }

    public static string StringAt3823()
    {
        return CachedStrings[3823] ?? DecodeString(3823, 166658, 38);
    }

    public static string StringAt3824()
    {
        return CachedStrings[3824] ?? DecodeString(3824, 166696, 22);
    }

    public static string StringAt3825()
    {
        return CachedStrings[3825] ?? DecodeString(3825, 166718, 21);
    }

    public static string StringAt3826()
    {
        return CachedStrings[3826] ?? DecodeString(3826, 166739, 5);
    }

    public static string StringAt3827()
    {
        return CachedStrings[3827] ?? DecodeString(3827, 166744, 9);
    }

    public static string StringAt3828()
    {
        return CachedStrings[3828] ?? DecodeString(3828, 166753, 5);
    }

    public static string StringAt3829()
    {
        return CachedStrings[3829] ?? DecodeString(3829, 166758, 15);
    }

    public static string StringAt3830()
    {
        return CachedStrings[3830] ?? DecodeString(3830, 166773, 10);
    }

    public static string StringAt3831()
    {
        // Slots 3831 and 3832 each add 4, from 166783 through 166787 to 166791.
        return CachedStrings[3831] ?? DecodeString(3831, 166783, 4);
    }

    public static string StringAt3832()
    {
        return CachedStrings[3832] ?? DecodeString(3832, 166787, 4);
    }

    public static string StringAt3833()
    {
        return CachedStrings[3833] ?? DecodeString(3833, 166791, 47);
    }

    public static string StringAt3834()
    {
        return CachedStrings[3834] ?? DecodeString(3834, 166838, 22);
    }

    public static string StringAt3835()
    {
        return CachedStrings[3835] ?? DecodeString(3835, 166860, 12);
    }

    public static string StringAt3836()
    {
        return CachedStrings[3836] ?? DecodeString(3836, 166872, 39);
    }

    public static string StringAt3837()
    {
        return CachedStrings[3837] ?? DecodeString(3837, 166911, 63);
    }

    public static string StringAt3838()
    {
        return CachedStrings[3838] ?? DecodeString(3838, 166974, 18);
    }

    public static string StringAt3839()
    {
        return CachedStrings[3839] ?? DecodeString(3839, 166992, 37);
    }

    public static string StringAt3840()
    {
        return CachedStrings[3840] ?? DecodeString(3840, 167029, 34);
    }

    public static string StringAt3841()
    {
        return CachedStrings[3841] ?? DecodeString(3841, 167063, 120);
    }

    public static string StringAt3842()
    {
        return CachedStrings[3842] ?? DecodeString(3842, 167183, 58);
    }

    public static string StringAt3843()
    {
        return CachedStrings[3843] ?? DecodeString(3843, 167241, 15);
    }

    public static string StringAt3844()
    {
        // Slot 3844 adds 3: 167256 + 3 = 167259.
        return CachedStrings[3844] ?? DecodeString(3844, 167256, 3);
    }

    public static string StringAt3845()
    {
        return CachedStrings[3845] ?? DecodeString(3845, 167259, 12);
    }

    public static string StringAt3846()
    {
        // 225 takes slot 3846 from 167271 to 167496. Only 407, 327, 285 and 244 are larger in this
        // file.
        return CachedStrings[3846] ?? DecodeString(3846, 167271, 225);
    }

    public static string StringAt3847()
    {
        return CachedStrings[3847] ?? DecodeString(3847, 167496, 19);
    }

    public static string StringAt3848()
    {
        return CachedStrings[3848] ?? DecodeString(3848, 167515, 28);
    }

    public static string StringAt3849()
    {
        return CachedStrings[3849] ?? DecodeString(3849, 167543, 35);
    }

    public static string StringAt3850()
    {
        return CachedStrings[3850] ?? DecodeString(3850, 167578, 9);
    }

    public static string StringAt3851()
    {
        return CachedStrings[3851] ?? DecodeString(3851, 167587, 45);
    }

    public static string StringAt3852()
    {
        return CachedStrings[3852] ?? DecodeString(3852, 167632, 10);
    }

    public static string StringAt3853()
    {
        return CachedStrings[3853] ?? DecodeString(3853, 167642, 36);
    }

    public static string StringAt3854()
    {
        return CachedStrings[3854] ?? DecodeString(3854, 167678, 23);
    }

    public static string StringAt3855()
    {
        return CachedStrings[3855] ?? DecodeString(3855, 167701, 25);
    }

    public static string StringAt3856()
    {
        return CachedStrings[3856] ?? DecodeString(3856, 167726, 13);
    }

    public static string StringAt3857()
    {
        return CachedStrings[3857] ?? DecodeString(3857, 167739, 25);
    }

    public static string StringAt3858()
    {
        return CachedStrings[3858] ?? DecodeString(3858, 167764, 46);
    }

    public static string StringAt3859()
    {
        // 167810 + 113 = 167923, the start of slot 3860.
        return CachedStrings[3859] ?? DecodeString(3859, 167810, 113);
    }

    public static string StringAt3860()
    {
        return CachedStrings[3860] ?? DecodeString(3860, 167923, 67);
    }

    public static string StringAt3861()
    {
        return CachedStrings[3861] ?? DecodeString(3861, 167990, 34);
    }

    public static string StringAt3862()
    {
        return CachedStrings[3862] ?? DecodeString(3862, 168024, 42);
    }

    public static string StringAt3863()
    {
        return CachedStrings[3863] ?? DecodeString(3863, 168066, 51);
    }

    public static string StringAt3864()
    {
        // Slot 3864 adds 87 to reach 168204. Slot 3614 also uses 87, from 155948 to 156035.
        return CachedStrings[3864] ?? DecodeString(3864, 168117, 87);
    }

    public static string StringAt3865()
    {
        return CachedStrings[3865] ?? DecodeString(3865, 168204, 36);
    }

    public static string StringAt3866()
    {
        return CachedStrings[3866] ?? DecodeString(3866, 168240, 25);
    }

    public static string StringAt3867()
    {
        return CachedStrings[3867] ?? DecodeString(3867, 168265, 49);
    }

    public static string StringAt3868()
    {
        return CachedStrings[3868] ?? DecodeString(3868, 168314, 10);
    }

    public static string StringAt3869()
    {
        return CachedStrings[3869] ?? DecodeString(3869, 168324, 19);
    }

    public static string StringAt3870()
    {
        return CachedStrings[3870] ?? DecodeString(3870, 168343, 10);
    }

    public static string StringAt3871()
    {
        return CachedStrings[3871] ?? DecodeString(3871, 168353, 13);
    }

    public static string StringAt3872()
    {
        return CachedStrings[3872] ?? DecodeString(3872, 168366, 38);
    }

    public static string StringAt3873()
    {
        return CachedStrings[3873] ?? DecodeString(3873, 168404, 28);
    }

    public static string StringAt3874()
    {
        return CachedStrings[3874] ?? DecodeString(3874, 168432, 25);
    }

    public static string StringAt3875()
    {
        return CachedStrings[3875] ?? DecodeString(3875, 168457, 14);
    }

    public static string StringAt3876()
    {
        return CachedStrings[3876] ?? DecodeString(3876, 168471, 40);
    }

    public static string StringAt3877()
    {
        // Slots 3877 and 3878 each add 8, stepping 168511, 168519, 168527.
        return CachedStrings[3877] ?? DecodeString(3877, 168511, 8);
    }

    public static string StringAt3878()
    {
        return CachedStrings[3878] ?? DecodeString(3878, 168519, 8);
    }

    public static string StringAt3879()
    {
        // 168527 + 6 = 168533, where slot 3880 begins.
        return CachedStrings[3879] ?? DecodeString(3879, 168527, 6);
    }

    public static string StringAt3880()
    {
        return CachedStrings[3880] ?? DecodeString(3880, 168533, 14);
    }

    public static string StringAt3881()
    {
        return CachedStrings[3881] ?? DecodeString(3881, 168547, 39);
    }

    public static string StringAt3882()
    {
        return CachedStrings[3882] ?? DecodeString(3882, 168586, 19);
    }

    public static string StringAt3883()
    {
        return CachedStrings[3883] ?? DecodeString(3883, 168605, 27);
    }

    public static string StringAt3884()
    {
        return CachedStrings[3884] ?? DecodeString(3884, 168632, 15);
    }

    public static string StringAt3885()
    {
        return CachedStrings[3885] ?? DecodeString(3885, 168647, 37);
    }

    public static string StringAt3886()
    {
        return CachedStrings[3886] ?? DecodeString(3886, 168684, 13);
    }

    public static string StringAt3887()
    {
        return CachedStrings[3887] ?? DecodeString(3887, 168697, 28);
    }

    public static string StringAt3888()
    {
        return CachedStrings[3888] ?? DecodeString(3888, 168725, 11);
    }

    public static string StringAt3889()
    {
        return CachedStrings[3889] ?? DecodeString(3889, 168736, 32);
    }

    public static string StringAt3890()
    {
        return CachedStrings[3890] ?? DecodeString(3890, 168768, 10);
    }

    public static string StringAt3891()
    {
        return CachedStrings[3891] ?? DecodeString(3891, 168778, 18);
    }

    public static string StringAt3892()
    {
        return CachedStrings[3892] ?? DecodeString(3892, 168796, 21);
    }

    public static string StringAt3893()
    {
        return CachedStrings[3893] ?? DecodeString(3893, 168817, 24);
    }

    public static string StringAt3894()
    {
        return CachedStrings[3894] ?? DecodeString(3894, 168841, 7);
    }

    public static string StringAt3895()
    {
        return CachedStrings[3895] ?? DecodeString(3895, 168848, 17);
    }

    public static string StringAt3896()
    {
        // Slots 3896 and 3897 each add 26, moving through 168865, 168891, 168917.
        return CachedStrings[3896] ?? DecodeString(3896, 168865, 26);
    }

    public static string StringAt3897()
    {
        return CachedStrings[3897] ?? DecodeString(3897, 168891, 26);
    }

    public static string StringAt3898()
    {
        // 168917 + 42 = 168959, the second argument of the final slot.
        return CachedStrings[3898] ?? DecodeString(3898, 168917, 42);
    }

    /// <summary>
    /// StringAt3899 reads index 3899, so CachedStrings must hold at least 3900 elements. With
    /// fewer, the read throws IndexOutOfRangeException before DecodeString is ever reached.
    /// </summary>
    public static string StringAt3899()
    {
        // The chain closes at 168959 + 27 = 168986. If DecodeString itself returns null, this
        // accessor returns that null unchanged, because ?? only applies to the array element.
        return CachedStrings[3899] ?? DecodeString(3899, 168959, 27);
    }
}
