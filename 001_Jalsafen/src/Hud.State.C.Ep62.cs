using UnityEngine;

namespace Jalsafen
{
    // The email popup's envelope mark: 11x8, '#' = fill (drawn by Ep62Mail).
    public partial class Hud : MonoBehaviour
    {
        static readonly string[] ep62Envelope = { "###########", "##.......##", "#.#.....#.#", "#..#...#..#", "#...#.#...#", "#....#....#", "#.........#", "###########" };
    }
}
