/*
 * Seven static tooltip glyph bitmaps, one copy shared by every Hud instance; each is an array of
 * eight strings of eight characters that use only '#' and '.'.
 */
using UnityEngine;

namespace Jalsafen
{
    // Stat glyphs for item tooltips: 8x8, '#' = fill (drawn by StatGlyph).
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// When editing or adding a glyph, keep every row at exactly eight characters and every
        /// glyph at eight rows, so that it stays on the 8x8 grid.
        /// </summary>
        static readonly string[] glyphSword = { "......##", ".....###", "....###.", "#..###..", ".####...", "..##....", ".#.#....", "#......." };
        static readonly string[] glyphShield = { "########", "#......#", "#.####.#", "#.####.#", ".#.##.#.", ".#....#.", "..#..#..", "...##..." };
        static readonly string[] glyphCrit = { "...#....", "...#....", "#..#..#.", ".#####..", "..###...", ".#####..", "#..#..#.", "...#...." };
        static readonly string[] glyphHeart = { "........", ".##..##.", "########", "########", ".######.", "..####..", "...##...", "........" };
        static readonly string[] glyphBolt = { "....###.", "...###..", "..###...", ".######.", "...###..", "..###...", ".##.....", "#......." };
        static readonly string[] glyphCoin = { "..####..", ".#....#.", "#..##..#", "#.#....#", "#.#....#", "#..##..#", ".#....#.", "..####.." };
        static readonly string[] glyphStar = { "...##...", "...##...", "########", ".######.", "..####..", ".##..##.", ".#....#.", "........" };
    }
}
