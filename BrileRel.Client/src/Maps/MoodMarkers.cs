/*
 * Maps a patient flag, an animation id and a frame position to a pixel offset for a mood marker. A
 * private dictionary, filled once by Build through repeated Set calls, holds one MoodMarker per
 * (flag, id) key. Offset looks the key up, asks that marker for an (x, y) at the given frame and
 * length, negates x when flip is true and adds 16 to y. A key missing from the table falls back to
 * (0, 16). The table is built during type initialization, so callers need no setup call before
 * Offset.
 */
namespace BrileRel.Client.Maps;

// mood-marker bubble offsets per map-animation, as plain ints.
internal static class MoodMarkers
{
    // (offX, offY), mirrored in X when flipped, Y shifted by 16
    public static (int OffX, int OffY) Offset(bool patient, int animation, int frame, int length, bool flip)
    {
        // The tuple key must match on both parts, so an id registered for only one flag value
        // misses for the other. For example, 2146 exists only with the flag true, so a lookup with
        // the flag false takes the fallback below.
        if (!Markers.TryGetValue((patient, animation), out MoodMarker marker))
        {
            // The fallback carries only the fixed y shift. Flip is not applied here, and it would
            // make no difference because x is 0.
            return (0, 16);
        }

        // Frame and length go to the marker unchanged. This method does no range checking of its
        // own, so how an out-of-range frame or a zero length is handled depends entirely on
        // MoodMarker.At.
        var (x, y) = marker.At(frame, length);
        // Negation touches only x, and the 16 is added after it, so flip never changes y. If At
        // yields (22, -21), the result is (22, -5) unflipped and (-22, -5) flipped. If it yields
        // (-63, -2), the flipped result is (63, 14).
        return (flip ? -x : x, y + 16);
    }

    /// <summary>
    /// Writes one marker under every id in the array for a single flag value. Indexer assignment
    /// replaces an existing entry instead of throwing as Add would. A key written twice, whether
    /// within one array or across calls, therefore keeps whatever the last write stored.
    /// </summary>
    private static void Set(Dictionary<(bool Patient, int Animation), MoodMarker> markers, bool patient, int[] animations, MoodMarker marker)
    {
        // An empty array adds nothing. Ids repeated inside one array, such as 1712 in the lists
        // below, just store the same marker again.
        foreach (int animation in animations)
        {
            markers[(patient, animation)] = marker;
        }
    }

    /// <summary>
    /// Produces the complete table in one pass, and Markers is the only thing assigned the result.
    /// Entries are written in call order, so the order of Set calls matters only when a key is
    /// written more than once; then the later call wins. Many neighbouring entries share endpoints:
    /// one entry ends on a point that the next holds statically or starts from. Editing one such
    /// value leaves its neighbours mismatched unless they are edited too.
    /// </summary>
    private static Dictionary<(bool Patient, int Animation), MoodMarker> Build()
    {
        // A value tuple compares by both components. The same animation id can therefore carry
        // different markers for the two flag values, as 524 does below.
        var markers = new Dictionary<(bool Patient, int Animation), MoodMarker>();
        Set(markers, true, [2146], MoodMarker.Static(0, 0));
        // Keyframes takes a starting pair, then triples whose first number rises within the call,
        // with the last two numbers in the same (x, y) form as the pair. These three lines form a
        // chain. 4686/4710 run from (64, 0) to (22, -21), 4694/4718 hold (22, -21), and 4702/4726
        // run from (22, -21) back to (64, 0).
        Set(markers, true, [4686, 4710], MoodMarker.Keyframes((64, 0), (4, 44, -10), (12, 44, -10), (18, 22, -21)));
        Set(markers, true, [4694, 4718], MoodMarker.Static(22, -21));
        Set(markers, true, [4702, 4726], MoodMarker.Keyframes((22, -21), (6, 22, -21), (12, 44, -10), (14, 64, 0)));
        Set(markers, false, [90], MoodMarker.Static(0, 0));
        Set(markers, false, [88], MoodMarker.Static(0, 0));
        // Chain for the flag false: 2516 ends at (16, -10), which 2512 starts from. 2512 ends at
        // (34, -12), which 2544 holds and 2520 starts from.
        Set(markers, false, [2516], MoodMarker.Keyframes((0, -2), (1, 2, -6), (2, 6, -11), (3, 10, -9), (4, 16, -10)));
        Set(markers, false, [2512], MoodMarker.Keyframes((16, -10), (1, 17, -8), (2, 26, -12), (3, 34, -12)));
        Set(markers, false, [2544], MoodMarker.Static(34, -12));
        Set(markers, false, [2520], MoodMarker.Keyframes((34, -12), (1, 28, -12), (2, 15, -11), (3, 11, -7), (4, 7, -4)));
        // From here through the 3826/3830 entries, ids come in pairs of lines. The false entry has
        // its own offset or keyframes, while every true entry is Static(-63, -2).
        Set(markers, false, [524], MoodMarker.Static(-39, 11));
        Set(markers, true, [524], MoodMarker.Static(-63, -2));
        Set(markers, false, [528], MoodMarker.Static(-34, 7));
        Set(markers, true, [528], MoodMarker.Static(-63, -2));
        // One call covers both 536 and 552, so they share a single marker; changing it affects
        // both ids.
        Set(markers, false, [536, 552], MoodMarker.Keyframes((-35, 11), (1, -25, 7), (2, -22, 8), (17, -22, 8), (18, -29, 10), (19, -31, 11), (20, -36, 10)));
        Set(markers, true, [536, 552], MoodMarker.Static(-63, -2));
        Set(markers, false, [540], MoodMarker.Static(-36, 10));
        Set(markers, true, [540], MoodMarker.Static(-63, -2));
        Set(markers, false, [544], MoodMarker.Keyframes((-38, 13), (36, -38, 13), (37, -34, 10), (38, -31, 14), (40, -33, 11)));
        Set(markers, true, [544], MoodMarker.Static(-63, -2));
        // The four ids 3728 to 3740 share one keyframe list of ten points. The matching true line
        // below gives all four the same static value.
        Set(markers, false, [3728, 3732, 3736, 3740], MoodMarker.Keyframes((0, 0), (4, 0, 0), (5, -1, 0), (6, -9, 2), (7, -10, 4), (8, -12, 7), (9, -17, 5), (10, -22, 10), (11, -25, 11), (12, -31, 15)));
        Set(markers, true, [3728, 3732, 3736, 3740], MoodMarker.Static(-63, -2));
        Set(markers, false, [3802, 3806, 3810, 3814], MoodMarker.Keyframes((-30, 17), (1, -22, 12), (2, -17, 11), (3, -13, 9), (4, -8, 9), (5, -1, 8), (6, 3, 4), (7, 0, 0)));
        Set(markers, true, [3802, 3806, 3810, 3814], MoodMarker.Static(-63, -2));
        Set(markers, false, [3818, 3822], MoodMarker.Keyframes((0, 0), (1, 0, 0), (2, -1, 2), (3, -10, 4), (4, -10, 7), (5, -12, 6), (6, -17, 8), (7, -22, 8), (8, -25, 10), (9, -31, 17), (10, -31, 15)));
        Set(markers, true, [3818, 3822], MoodMarker.Static(-63, -2));
        Set(markers, false, [3826, 3830], MoodMarker.Keyframes((-30, 17), (1, -22, 12), (2, -17, 11), (3, -13, 9), (4, -8, 9), (5, -1, 8)));
        Set(markers, true, [3826, 3830], MoodMarker.Static(-63, -2));
        // 56 and 3240 get identical lists through separate calls, so editing one leaves the other
        // unchanged. 56 ends at (-26, -16). 72, 718 and 3256 hold that point, and 64 starts from
        // it and returns to (0, 0), where 56 begins.
        Set(markers, false, [56], MoodMarker.Keyframes((0, 0), (10, -23, -21), (13, -26, -16)));
        Set(markers, false, [3240], MoodMarker.Keyframes((0, 0), (10, -23, -21), (13, -26, -16)));
        Set(markers, false, [72], MoodMarker.Static(-26, -16));
        Set(markers, false, [718], MoodMarker.Static(-26, -16));
        Set(markers, false, [3256], MoodMarker.Static(-26, -16));
        Set(markers, false, [64], MoodMarker.Keyframes((-26, -16), (3, -23, -21), (12, 0, 0)));
        Set(markers, false, [3248], MoodMarker.Keyframes((-26, -16), (3, -23, -21), (12, 0, 0)));
        Set(markers, false, [58], MoodMarker.Keyframes((-32, -16), (9, 3, -34), (11, 3, -28)));
        Set(markers, false, [3242], MoodMarker.Keyframes((-32, -16), (9, 3, -34), (11, 3, -28)));
        Set(markers, false, [74], MoodMarker.Static(9, -28));
        Set(markers, false, [3258], MoodMarker.Static(9, -28));
        Set(markers, false, [66], MoodMarker.Keyframes((3, -28), (3, 6, -29), (8, 32, -48)));
        Set(markers, false, [3250], MoodMarker.Keyframes((3, -28), (3, 6, -29), (8, 32, -48)));
        // Keyframes can be given only its starting pair, with no triples after it.
        Set(markers, true, [4560], MoodMarker.Keyframes((0, 0)));
        Set(markers, true, [4560], MoodMarker.Keyframes((0, 0)));
        // Chain: 2632 runs from (0, 0) to (-29, -18), 2622 holds that point, and 2636 returns to
        // (0, 0).
        Set(markers, false, [2632], MoodMarker.Keyframes((0, 0), (10, -29, -18)));
        Set(markers, false, [2622], MoodMarker.Static(-29, -18));
        Set(markers, false, [2636], MoodMarker.Keyframes((-29, -18), (11, -29, -18), (18, 0, 0)));
        // Each of these long id lists is applied to one shared marker. 950 and its companions run
        // from (0, 0) to (25, -16). The next three lines hold (25, -16), and the 1158 line returns
        // to (0, 0).
        Set(markers, true, [950, 1712, 1712, 3132, 3132, 3132, 4158, 4256, 4292, 4388, 4432, 4520], MoodMarker.Keyframes((0, 0), (1, 0, 0), (6, 25, -16)));
        Set(markers, true, [954, 1716, 1716, 3136, 3136, 3136, 4162, 4260, 4296, 4392, 4436, 4524], MoodMarker.Static(25, -16));
        Set(markers, true, [962, 1728, 1728, 1732, 1732, 3144, 3144, 3144, 4170, 4272, 4308, 4400, 4440, 4528], MoodMarker.Static(25, -16));
        Set(markers, true, [966, 1740, 1740, 3152, 3152, 3152, 4174, 4280, 4316, 4404, 4444, 4536], MoodMarker.Static(25, -16));
        Set(markers, true, [1158, 1744, 1744, 3156, 3156, 3156, 4284, 4320, 4408, 4448, 4540, 4740], MoodMarker.Keyframes((25, -16), (1, 25, -16), (6, 0, 0)));
        Set(markers, false, [1972], MoodMarker.Keyframes((-1, 1), (12, -1, 1), (13, 4, -1)));
        Set(markers, false, [1974], MoodMarker.Keyframes((-1, 1), (19, -1, 1), (20, 2, -1), (21, 6, 0)));
        // 2590 to 2606 hold (-29, 1), the point the 2610 keyframes start from before returning to
        // (0, 0).
        Set(markers, false, [2590], MoodMarker.Static(-29, 1));
        Set(markers, false, [2598], MoodMarker.Static(-29, 1));
        Set(markers, false, [2602], MoodMarker.Static(-29, 1));
        Set(markers, false, [2606], MoodMarker.Static(-29, 1));
        Set(markers, false, [2610], MoodMarker.Keyframes((-29, 1), (11, -29, 1), (16, 0, 0)));
        // The same ids get the same marker under both flag values. Since the flag is part of the
        // key, this takes two calls.
        Set(markers, true, [1022, 1204], MoodMarker.Static(0, -32));
        Set(markers, false, [1022, 1204], MoodMarker.Static(0, -32));
        // These keyframes switch between (0, -32) and nearby points such as (-4, -28) or (0, -20).
        // Several triples repeat a point at successive numbers, holding a value between changes.
        Set(markers, true, [946], MoodMarker.Keyframes((0, -32), (6, 0, -32), (7, -4, -28), (11, -4, -28), (12, 0, -32), (24, 0, -32), (28, 0, -20), (32, 0, -20), (36, 0, -32), (43, 0, -32)));
        Set(markers, true, [1048], MoodMarker.Keyframes((0, -32), (7, 0, -32), (8, -4, -28), (12, -4, -28), (13, 0, -32)));
        Set(markers, true, [1052], MoodMarker.Keyframes((0, -32), (10, 0, -32), (11, -4, -28), (21, -4, -28), (22, 0, -32)));
        Set(markers, true, [2848], MoodMarker.Keyframes((0, -32), (2, -4, -28), (3, -4, -28), (9, -4, -28), (11, 0, -32), (17, 0, -32), (18, -4, -28), (25, -4, -28), (26, 0, -32)));
        Set(markers, true, [2844], MoodMarker.Keyframes((0, -32), (2, 0, -32), (3, -4, -28), (12, -4, -28), (13, 0, -32)));
        // Chain: 1776/3160 move from (0, 0) to (22, -12), 1780/3164 hold that point, and 1784/3168
        // return to (0, 0).
        Set(markers, true, [1776, 3160], MoodMarker.Keyframes((0, 0), (4, 22, -12)));
        Set(markers, true, [1780, 3164], MoodMarker.Static(22, -12));
        Set(markers, true, [1784, 3168], MoodMarker.Keyframes((22, -12), (34, 22, -12), (39, 0, 0)));
        // Two parallel chains follow, each line covering three ids. The first goes from (0, -32)
        // through (-13, -26) to the static (-29, -5) and back to (0, -32). The second goes from
        // (64, 0) through (51, -7) to the static (28, -5) and back to (64, 0).
        Set(markers, false, [2178, 3570, 3878], MoodMarker.Keyframes((0, -32), (2, -13, -26)));
        Set(markers, false, [2186, 3578, 3886], MoodMarker.Keyframes((-13, -26), (2, -29, -5)));
        Set(markers, false, [2208, 4772, 4780], MoodMarker.Static(-29, -5));
        Set(markers, false, [2194, 3586, 3894], MoodMarker.Keyframes((-29, -5), (2, -13, -26), (5, 0, -32)));
        Set(markers, false, [2180, 3572, 3880], MoodMarker.Keyframes((64, 0), (2, 51, -7)));
        Set(markers, false, [2188, 3580, 3888], MoodMarker.Keyframes((51, -7), (3, 28, -5)));
        Set(markers, false, [2210, 4774, 4782], MoodMarker.Static(28, -5));
        Set(markers, false, [2196, 3588, 3896], MoodMarker.Keyframes((28, -5), (1, 28, -5), (3, 51, -7), (5, 64, 0)));
        // 2772 to 2776 hold (-3, -38) under both flags. The keyframe lists for the flag false that
        // follow each start and end at (-3, -38) and dip to points near (-4, -21) in between.
        Set(markers, true, [2772, 2774, 2776], MoodMarker.Static(-3, -38));
        Set(markers, false, [2772, 2774, 2776], MoodMarker.Static(-3, -38));
        Set(markers, false, [2780], MoodMarker.Keyframes((-3, -38), (2, -3, -38), (7, -4, -21), (22, -4, -21), (25, -3, -38), (26, -3, -38)));
        Set(markers, false, [2782], MoodMarker.Keyframes((-3, -38), (3, -3, -38), (6, -4, -28), (8, -4, -28), (9, -4, -21), (14, -4, -21), (18, -3, -38), (22, -3, -38), (27, -4, -21), (34, -4, -21), (37, -3, -38)));
        Set(markers, false, [2784], MoodMarker.Keyframes((-3, -38), (3, -3, -38), (6, -4, -21), (14, -4, -21), (18, -3, -38), (23, -3, -38), (28, -4, -21), (33, -4, -21), (36, -3, -38)));
        Set(markers, false, [2790], MoodMarker.Keyframes((-3, -38), (4, -4, -21), (12, -4, -21), (17, -3, -38), (24, -3, -38), (28, -4, -21), (35, -4, -21), (39, -3, -38)));
        Set(markers, false, [2792], MoodMarker.Keyframes((-3, -38), (4, -3, -38), (8, -4, -21), (16, -4, -21), (21, -3, -38), (31, -3, -38), (34, -4, -21), (42, -4, -21), (46, -3, -38)));
        Set(markers, false, [2794], MoodMarker.Keyframes((-3, -38), (5, -4, -21), (15, -4, -21), (21, -3, -38)));
        Set(markers, false, [2796], MoodMarker.Keyframes((-3, -38), (4, -4, -21), (17, -4, -21), (21, -3, -38)));
        // These four true entries move only in y, between -32 and -20. x stays 0.
        Set(markers, true, [4760], MoodMarker.Keyframes((0, -32), (4, 0, -20), (16, 0, -20), (19, 0, -32)));
        Set(markers, true, [4768], MoodMarker.Keyframes((0, -32), (2, 0, -32), (5, 0, -20), (11, 0, -20), (15, 0, -32)));
        Set(markers, true, [4762], MoodMarker.Keyframes((0, -32), (5, 0, -20), (16, 0, -20), (19, 0, -32)));
        Set(markers, true, [4770], MoodMarker.Keyframes((0, -32), (3, 0, -32), (10, 0, -20), (15, 0, -32)));
        Set(markers, true, [2228], MoodMarker.Static(-23, -37));
        Set(markers, false, [890], MoodMarker.Keyframes((-10, -7), (1, -13, -11), (2, -17, -11), (3, -21, -13), (4, -27, -14), (5, -31, -16), (6, -37, -17)));
        Set(markers, false, [894], MoodMarker.Keyframes((-37, -17), (5, -37, -17), (6, -29, -15), (7, -25, -15), (8, -20, -13), (9, -19, -13), (10, -18, -13), (11, -12, -10)));
        Set(markers, true, [648], MoodMarker.Static(0, -29));
        Set(markers, false, [3514], MoodMarker.Static(-1, -38));
        // Here the two flag values diverge. True entries sit near (-35, -17): 2720/4658 end there,
        // the next static true entries hold it, and 3658/4682 start from it. False entries sit
        // near (29, -18) or follow their own longer lists.
        Set(markers, true, [2720, 4658], MoodMarker.Keyframes((-10, -5), (1, -11, -7), (2, -15, -12), (3, -20, -14), (4, -26, -18), (5, -31, -17), (6, -35, -17), (7, -35, -17)));
        Set(markers, false, [2720, 4658], MoodMarker.Static(29, -18));
        Set(markers, true, [2696, 4666], MoodMarker.Static(-35, -17));
        Set(markers, false, [2696, 4666], MoodMarker.Static(29, -18));
        Set(markers, true, [2692, 4670], MoodMarker.Static(-35, -17));
        Set(markers, false, [2692, 4670], MoodMarker.Keyframes((31, -19), (1, 22, -20), (2, 16, -23), (3, 11, -22), (6, 11, -22), (7, 16, -20), (8, 19, -20), (9, 11, -18), (10, 5, -13), (11, 5, -13), (12, -4, -4), (15, -4, -4), (16, 5, -4), (17, 14, -8), (18, 19, -10), (19, 27, -17), (20, 29, -17)));
        Set(markers, true, [2688, 4674], MoodMarker.Static(-35, -17));
        Set(markers, false, [2688, 4674], MoodMarker.Static(29, -18));
        Set(markers, true, [3662, 5112], MoodMarker.Static(-35, -17));
        Set(markers, false, [3662, 5112], MoodMarker.Keyframes((30, -17), (1, 27, -14), (2, 23, -15), (3, 20, -11), (4, 15, -9), (5, 10, -7), (6, -2, -5), (9, -2, -5), (10, 3, -7), (11, 8, -10), (12, 14, -13), (13, 22, -14), (14, 27, -16), (15, 31, -14), (16, 27, -20), (17, 24, -20), (18, 17, -23), (20, 11, -21), (23, 11, -21), (24, 15, -19), (25, 19, -21), (26, 24, -20), (27, 27, -19), (28, 31, -17), (29, 38, -16), (30, 42, -13), (31, 49, -8), (32, 52, -8), (33, 55, -7), (34, 59, -4)));
        Set(markers, true, [3658, 4682], MoodMarker.Keyframes((-35, -17), (11, -35, -17), (12, -26, -16), (13, -17, -11), (14, -9, -10), (15, -7, -9)));
        Set(markers, false, [3658, 4682], MoodMarker.Static(62, 1));
        Set(markers, true, [2492], MoodMarker.Static(-26, -39));
        Set(markers, true, [1262], MoodMarker.Static(-4, -40));
        Set(markers, true, [2070], MoodMarker.Static(3, -34));
        Set(markers, false, [568], MoodMarker.Static(61, -36));
        // 464 runs from (-32, 16) to (0, 0) and 576 from (0, 0) to (32, 16), so they meet at the
        // origin.
        Set(markers, true, [464], MoodMarker.Keyframes((-32, 16), (5, 0, 0)));
        Set(markers, true, [576], MoodMarker.Keyframes((0, 0), (1, 0, 0), (11, 32, 16)));
        Set(markers, true, [572], MoodMarker.Static(3, -31));
        Set(markers, false, [3480], MoodMarker.Static(59, -3));
        Set(markers, false, [3480], MoodMarker.Static(59, -3));
        Set(markers, false, [2306, 2342], MoodMarker.Static(0, 0));
        // Linear takes only two pairs. Here it goes from (0, 0) to (-10, -18), the point 2326/4890
        // hold and that 2334 leaves to return to (0, 0).
        Set(markers, false, [2330], MoodMarker.Linear((0, 0), (-10, -18)));
        Set(markers, false, [2326, 4890], MoodMarker.Static(-10, -18));
        Set(markers, false, [2334], MoodMarker.Linear((-10, -18), (0, 0)));
        Set(markers, true, [2314], MoodMarker.Static(26, -64));
        // Ten ids share one static point. 2318 is listed twice, which only stores the same marker
        // again.
        Set(markers, false, [2238, 2318, 2318, 2322, 2338, 2346, 2348, 2932, 2936, 2938], MoodMarker.Static(32, -48));
        Set(markers, false, [660], MoodMarker.Static(29, -52));
        Set(markers, true, [1398], MoodMarker.Static(0, -36));
        Set(markers, false, [564], MoodMarker.Static(-3, -3));
        Set(markers, true, [1386], MoodMarker.Static(-13, -32));
        Set(markers, false, [3490], MoodMarker.Static(28, -20));
        Set(markers, true, [1556], MoodMarker.Static(0, -29));
        Set(markers, false, [664], MoodMarker.Static(60, -4));
        Set(markers, true, [1988], MoodMarker.Static(0, -64));
        // 3558 ends at (6, -36), which the following 3562 entry holds statically.
        Set(markers, false, [3558], MoodMarker.Keyframes((59, -4), (1, 55, -8), (2, 51, -8), (3, 47, -11), (4, 43, -12), (5, 43, -13), (6, 39, -15), (7, 34, -18), (8, 31, -20), (9, 29, -21), (10, 24, -23), (11, 18, -27), (12, 15, -33), (13, 14, -34), (14, 6, -36)));
        Set(markers, false, [3562], MoodMarker.Static(6, -36));
        // PerFrame takes plain pairs with no leading number, unlike Keyframes. This ten-pair table
        // is written under many true ids, and the twelve-pair table from the 1524 line on is
        // reused the same way. Where an id such as 260 or 184 appears again, the later call stores
        // the same data over the earlier one.
        Set(markers, true, [1526], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [184], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [260], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [3528], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [1798], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [1106], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [260], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [260], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [3054], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [184], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [3636], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [2750], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, true, [1524], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [182], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [258], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [3526], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [1796], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [1104], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [258], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [258], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [3052], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [182], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [3634], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, true, [2748], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        // Two Linear pairs are reused for several true ids: (3, 4) to (32, -14), and, from 2042
        // on, (-32, -10) to (0, -2). Repeated ids just overwrite with equal values.
        Set(markers, true, [2040], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, true, [2864], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, true, [2864], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, true, [3626], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, true, [3626], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, true, [2042], MoodMarker.Linear((-32, -10), (0, -2)));
        Set(markers, true, [2866], MoodMarker.Linear((-32, -10), (0, -2)));
        Set(markers, true, [2866], MoodMarker.Linear((-32, -10), (0, -2)));
        Set(markers, true, [3628], MoodMarker.Linear((-32, -10), (0, -2)));
        Set(markers, true, [3628], MoodMarker.Linear((-32, -10), (0, -2)));
        // The same two PerFrame tables and two Linear pairs used above for true ids are applied
        // here to ids under the flag false.
        Set(markers, false, [3288], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, false, [3266], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, false, [672], MoodMarker.PerFrame((-19, -15), (-26, -17), (-26, -17), (-26, -17), (-26, -15), (-22, -13), (-19, -9), (-13, -5), (-8, -4), (-5, 0)));
        Set(markers, false, [3286], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, false, [3264], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, false, [670], MoodMarker.PerFrame((-7, 0), (-14, 6), (-14, 6), (-12, 5), (-11, 5), (-7, 3), (-4, 0), (2, -1), (2, -1), (10, -3), (14, -7), (20, -11)));
        Set(markers, false, [3518], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, false, [3272], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, false, [4750], MoodMarker.Linear((3, 4), (32, -14)));
        Set(markers, false, [3520], MoodMarker.Linear((-32, -10), (0, -2)));
        Set(markers, false, [3274], MoodMarker.Linear((-32, -10), (0, -2)));
        Set(markers, false, [4752], MoodMarker.Linear((-32, -10), (0, -2)));
        // A long run of true ids registered with Static(0, 0). Each id gets its own call, and 4744
        // is written twice.
        Set(markers, true, [392], MoodMarker.Static(0, 0));
        Set(markers, true, [4476], MoodMarker.Static(0, 0));
        Set(markers, true, [1034], MoodMarker.Static(0, 0));
        Set(markers, true, [4452], MoodMarker.Static(0, 0));
        Set(markers, true, [2056], MoodMarker.Static(0, 0));
        Set(markers, true, [4138], MoodMarker.Static(0, 0));
        Set(markers, true, [4204], MoodMarker.Static(0, 0));
        Set(markers, true, [4384], MoodMarker.Static(0, 0));
        Set(markers, true, [3184], MoodMarker.Static(0, 0));
        Set(markers, true, [4324], MoodMarker.Static(0, 0));
        Set(markers, true, [4864], MoodMarker.Static(0, 0));
        Set(markers, true, [368], MoodMarker.Static(0, 0));
        Set(markers, true, [2960], MoodMarker.Static(0, 0));
        Set(markers, true, [4464], MoodMarker.Static(0, 0));
        Set(markers, true, [360], MoodMarker.Static(0, 0));
        Set(markers, true, [4060], MoodMarker.Static(0, 0));
        Set(markers, true, [2964], MoodMarker.Static(0, 0));
        Set(markers, true, [4468], MoodMarker.Static(0, 0));
        Set(markers, true, [364], MoodMarker.Static(0, 0));
        Set(markers, true, [4472], MoodMarker.Static(0, 0));
        Set(markers, true, [4744], MoodMarker.Static(0, 0));
        Set(markers, true, [4852], MoodMarker.Static(0, 0));
        Set(markers, true, [2244], MoodMarker.Static(0, 0));
        Set(markers, true, [4744], MoodMarker.Static(0, 0));
        Set(markers, true, [4178], MoodMarker.Static(0, 0));
        Set(markers, true, [4208], MoodMarker.Static(0, 0));
        Set(markers, true, [4848], MoodMarker.Static(0, 0));
        Set(markers, true, [970], MoodMarker.Static(0, 0));
        Set(markers, true, [4328], MoodMarker.Static(0, 0));
        // 1874 and 1878 under the flag false share Static(-1, 0). If At yields that pair, Offset
        // returns (-1, 16), or (1, 16) when flipped.
        Set(markers, false, [1874, 1878], MoodMarker.Static(-1, 0));
        // Nothing adds to the table after this point. The returned dictionary is exactly what
        // Offset searches.
        return markers;
    }

    /// <summary>
    /// Readonly fixes only the reference; the dictionary itself can still change, but only Build
    /// and Set write to it, and only from Build. The initializer runs during type initialization,
    /// before Offset's first lookup. If Build threw, the type initializer would fail and every
    /// later use of MoodMarkers would throw a TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<(bool Patient, int Animation), MoodMarker> Markers = Build();
}
