/*
 * Draws menu visuals with Unity's immediate-mode GUI: a cut-corner frame, rounded cards, button
 * rows with hover and press states, thin lines, vector icons and a faceted gem. Each public draw
 * method first checks Paint, so drawing happens only during a Repaint event. Most then fetch a
 * texture from one of three static caches, build it pixel by pixel on the first request, and draw
 * it through GUI.color, restoring the previous tint afterwards. Surface textures are
 * distance-field shapes that Slice draws nine-sliced so they stretch to any rect, and icons are
 * polygon outlines that Mask rasterizes into white alpha masks. Reset destroys the cached textures
 * when the subsystem registration step runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class PauseMenuArt
    {
        /// <summary>
        /// Selects the colours, size and corner shape that SurfaceTexture bakes; each value gets at
        /// most one cached texture. Row has no case in SurfaceTexture's switch, so it keeps that
        /// method's default colours.
        /// </summary>
        private enum Surface
        {
            Frame,
            Card,
            Row,
            Primary,
            Danger,
            Hover,
            PrimaryHover,
            DangerHover,
            Press,
        }

        /// <summary>
        /// Lazily filled by SurfaceTexture and emptied only by Reset; entries can hold destroyed
        /// textures, which is why lookups also test the texture itself.
        /// </summary>
        private static readonly Dictionary<Surface, Texture2D> surfaces = new Dictionary<Surface, Texture2D>();
        /// <summary>
        /// Rasterized icon masks keyed by the same ordinal keys as IconPaths; keys missing from
        /// IconPaths are never added here.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>(System.StringComparer.Ordinal);
        /// <summary>
        /// Built once by Crystal and shared by every call; null until the first draw and again
        /// after Reset.
        /// </summary>
        private static Texture2D crystal;

        /// <summary>
        /// Each value is one or more closed polygons, each started by M and ended by Z, as
        /// space-separated x,y pairs in a 64-unit square with y growing downward; Mask parses this
        /// format, so any new entry has to keep it.
        /// </summary>
        private static readonly Dictionary<string, string> IconPaths = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "play", "M9.92,6.15 11.00,6.15 12.08,4.00 16.38,4.00 16.38,5.08 18.54,5.08 18.54,6.15 19.62,6.15 19.62,7.23 21.77,7.23 21.77,8.31 22.85,8.31 23.92,10.46 26.08,10.46 26.08,11.54 28.23,11.54 29.31,13.69 31.46,13.69 32.54,15.85 34.69,15.85 34.69,16.92 35.77,16.92 36.85,19.08 39.00,19.08 40.08,21.23 42.23,21.23 43.31,23.38 45.46,23.38 46.54,25.54 48.69,25.54 49.77,27.69 51.92,27.69 51.92,28.77 54.08,29.85 54.08,33.08 53.00,33.08 53.00,34.15 51.92,34.15 50.85,36.31 48.69,36.31 47.62,38.46 45.46,38.46 44.38,40.62 42.23,40.62 41.15,42.77 39.00,42.77 39.00,41.69 40.08,41.69 41.15,39.54 43.31,39.54 44.38,37.38 46.54,37.38 46.54,36.31 47.62,36.31 47.62,35.23 48.69,35.23 48.69,34.15 50.85,33.08 50.85,30.92 49.77,30.92 49.77,29.85 47.62,28.77 47.62,30.92 48.69,30.92 49.77,33.08 47.62,33.08 46.54,35.23 44.38,35.23 44.38,36.31 42.23,36.31 42.23,37.38 41.15,37.38 40.08,39.54 37.92,39.54 37.92,40.62 36.85,40.62 35.77,42.77 33.62,42.77 32.54,44.92 30.38,44.92 30.38,46.00 29.31,46.00 28.23,48.15 26.08,48.15 26.08,49.23 25.00,49.23 23.92,51.38 21.77,51.38 21.77,52.46 20.69,52.46 20.69,53.54 18.54,53.54 17.46,55.69 13.15,55.69 13.15,44.92 14.23,44.92 14.23,43.85 13.15,43.85 13.15,36.31 12.08,36.31 12.08,56.77 13.15,56.77 14.23,58.92 15.31,58.92 15.31,57.85 17.46,57.85 18.54,55.69 20.69,55.69 20.69,56.77 19.62,56.77 18.54,58.92 16.38,58.92 16.38,60.00 12.08,60.00 12.08,58.92 9.92,57.85 9.92,46.00 11.00,46.00 11.00,37.38 9.92,37.38Z" },
            { "bag", "M5.65,23.76 6.75,23.76 7.84,21.57 10.04,21.57 10.04,20.47 53.96,20.47 53.96,21.57 56.16,21.57 56.16,22.67 58.35,23.76 58.35,56.71 57.25,56.71 56.16,58.90 53.96,58.90 53.96,60.00 10.04,60.00 10.04,58.90 7.84,58.90 7.84,57.80 6.75,57.80 6.75,55.61 5.65,55.61Z M15.53,29.25 15.53,52.31 16.63,52.31 16.63,53.41 19.92,53.41 19.92,52.31 38.59,52.31 38.59,53.41 47.37,53.41 47.37,52.31 48.47,52.31 48.47,29.25Z M16.63,9.49 17.73,9.49 17.73,7.29 18.82,7.29 18.82,6.20 21.02,6.20 22.12,4.00 23.22,4.00 23.22,5.10 44.08,5.10 44.08,6.20 46.27,7.29 46.27,9.49 47.37,9.49 47.37,18.27 45.18,18.27 40.78,18.27 40.78,11.69 25.41,11.69 25.41,10.59 23.22,11.69 23.22,18.27 16.63,18.27Z M26.51,34.75 37.49,34.75 37.49,39.14 26.51,39.14Z" },
            { "talent", "M4.00,28.00 5.00,28.00 5.00,27.00 6.00,27.00 7.00,25.00 9.00,25.00 9.00,24.00 15.00,24.00 15.00,25.00 17.00,25.00 17.00,26.00 18.00,26.00 18.00,28.00 20.00,29.00 20.00,35.00 19.00,35.00 19.00,37.00 18.00,37.00 18.00,39.00 19.00,39.00 19.00,40.00 20.00,40.00 20.00,41.00 21.00,41.00 21.00,42.00 22.00,42.00 22.00,43.00 23.00,43.00 23.00,44.00 24.00,44.00 25.00,46.00 26.00,46.00 27.00,44.00 29.00,44.00 29.00,43.00 31.00,43.00 31.00,20.00 29.00,20.00 29.00,19.00 27.00,19.00 27.00,18.00 26.00,18.00 26.00,17.00 24.00,16.00 24.00,9.00 25.00,9.00 25.00,7.00 26.00,7.00 27.00,5.00 29.00,5.00 29.00,4.00 35.00,4.00 35.00,5.00 37.00,5.00 37.00,6.00 39.00,7.00 39.00,9.00 40.00,9.00 40.00,15.00 39.00,15.00 39.00,17.00 38.00,17.00 37.00,19.00 34.00,19.00 34.00,20.00 32.00,20.00 32.00,24.00 33.00,24.00 33.00,43.00 35.00,43.00 35.00,44.00 37.00,44.00 38.00,46.00 39.00,46.00 39.00,44.00 40.00,44.00 40.00,43.00 41.00,43.00 41.00,42.00 42.00,42.00 42.00,41.00 43.00,41.00 43.00,40.00 44.00,40.00 44.00,39.00 46.00,38.00 46.00,37.00 44.00,36.00 44.00,33.00 43.00,33.00 43.00,31.00 44.00,31.00 44.00,28.00 45.00,28.00 45.00,27.00 46.00,27.00 47.00,25.00 49.00,25.00 49.00,24.00 55.00,24.00 56.00,26.00 58.00,26.00 58.00,28.00 59.00,28.00 59.00,30.00 60.00,30.00 60.00,35.00 59.00,35.00 59.00,37.00 58.00,37.00 57.00,39.00 55.00,39.00 55.00,40.00 48.00,40.00 48.00,39.00 47.00,39.00 47.00,40.00 46.00,40.00 46.00,41.00 45.00,41.00 45.00,42.00 44.00,42.00 44.00,43.00 43.00,43.00 43.00,44.00 42.00,44.00 42.00,45.00 41.00,45.00 41.00,46.00 39.00,47.00 39.00,49.00 40.00,49.00 40.00,51.00 41.00,51.00 41.00,52.00 40.00,52.00 40.00,55.00 39.00,55.00 39.00,57.00 38.00,57.00 37.00,59.00 35.00,59.00 35.00,60.00 30.00,60.00 30.00,59.00 27.00,59.00 27.00,58.00 26.00,58.00 26.00,57.00 24.00,56.00 24.00,52.00 23.00,52.00 23.00,51.00 24.00,51.00 24.00,48.00 25.00,48.00 25.00,47.00 24.00,47.00 23.00,45.00 21.00,45.00 21.00,44.00 20.00,44.00 20.00,43.00 19.00,43.00 19.00,42.00 18.00,42.00 18.00,41.00 17.00,41.00 16.00,39.00 15.00,39.00 15.00,40.00 8.00,40.00 8.00,39.00 7.00,39.00 7.00,38.00 6.00,38.00 6.00,37.00 4.00,36.00Z" },
            { "map", "M4.00,14.37 6.07,14.37 6.07,13.33 8.15,13.33 8.15,12.30 10.22,12.30 10.22,11.26 12.30,11.26 12.30,10.22 14.37,10.22 14.37,9.19 16.44,9.19 16.44,8.15 18.52,8.15 18.52,7.11 19.56,7.11 19.56,49.63 17.48,49.63 17.48,50.67 15.41,50.67 15.41,51.70 13.33,51.70 13.33,52.74 11.26,52.74 11.26,53.78 9.19,53.78 9.19,54.81 7.11,54.81 6.07,56.89 4.00,56.89Z M23.70,7.11 25.78,7.11 25.78,8.15 27.85,8.15 27.85,9.19 29.93,9.19 29.93,10.22 32.00,10.22 32.00,11.26 34.07,11.26 34.07,12.30 36.15,12.30 36.15,13.33 38.22,13.33 38.22,14.37 39.26,14.37 39.26,56.89 38.22,56.89 37.19,54.81 34.07,54.81 34.07,53.78 32.00,53.78 32.00,52.74 29.93,52.74 29.93,51.70 27.85,51.70 27.85,50.67 25.78,50.67 25.78,49.63 23.70,49.63Z M42.37,14.37 44.44,14.37 44.44,13.33 46.52,13.33 46.52,12.30 48.59,12.30 48.59,11.26 50.67,11.26 50.67,10.22 52.74,10.22 52.74,9.19 54.81,9.19 54.81,8.15 56.89,8.15 56.89,7.11 58.96,7.11 58.96,47.56 60.00,47.56 60.00,48.59 57.93,48.59 57.93,49.63 55.85,49.63 55.85,50.67 53.78,50.67 53.78,51.70 51.70,51.70 51.70,52.74 49.63,52.74 49.63,53.78 47.56,53.78 47.56,54.81 45.48,54.81 45.48,55.85 43.41,55.85 43.41,56.89 42.37,56.89 42.37,22.67 43.41,22.67 43.41,16.44 42.37,16.44Z" },
            { "rank", "M4.00,9.81 13.51,9.81 13.51,6.64 14.57,6.64 14.57,5.58 49.43,5.58 49.43,8.75 50.49,8.75 50.49,9.81 60.00,9.81 60.00,10.87 58.94,10.87 58.94,11.92 60.00,11.92 60.00,19.32 57.89,20.38 57.89,22.49 56.83,22.49 56.83,24.60 55.77,24.60 54.72,26.72 52.60,26.72 52.60,27.77 50.49,27.77 50.49,28.83 48.38,28.83 48.38,30.94 47.32,30.94 47.32,34.11 46.26,34.11 46.26,35.17 45.21,35.17 45.21,36.23 44.15,36.23 44.15,37.28 43.09,37.28 42.04,39.40 39.92,39.40 39.92,40.45 36.75,40.45 36.75,41.51 35.70,41.51 35.70,49.96 37.81,51.02 40.98,51.02 40.98,53.13 47.32,53.13 47.32,56.30 46.26,56.30 47.32,58.42 15.62,58.42 15.62,53.13 21.96,53.13 21.96,51.02 26.19,51.02 26.19,49.96 27.25,49.96 27.25,41.51 26.19,41.51 26.19,40.45 23.02,40.45 23.02,39.40 20.91,39.40 20.91,38.34 19.85,38.34 19.85,37.28 18.79,37.28 18.79,36.23 16.68,35.17 16.68,33.06 15.62,33.06 15.62,29.89 14.57,29.89 13.51,27.77 10.34,27.77 10.34,26.72 9.28,26.72 9.28,25.66 8.23,25.66 8.23,24.60 6.11,23.55 6.11,21.43 4.00,20.38Z M7.17,12.98 7.17,20.38 8.23,20.38 8.23,21.43 9.28,21.43 9.28,22.49 10.34,22.49 11.40,24.60 13.51,24.60 13.51,12.98Z M49.43,14.04 49.43,25.66 50.49,25.66 51.55,23.55 53.66,23.55 53.66,22.49 54.72,22.49 54.72,20.38 55.77,20.38 55.77,12.98 50.49,12.98 50.49,14.04Z" },
            { "star", "M4.00,23.00 15.00,23.00 15.00,22.00 23.00,22.00 23.00,20.00 24.00,20.00 24.00,18.00 25.00,18.00 25.00,16.00 26.00,16.00 26.00,14.00 27.00,14.00 27.00,11.00 28.00,11.00 28.00,9.00 29.00,9.00 29.00,7.00 30.00,7.00 31.00,5.00 33.00,5.00 33.00,6.00 34.00,6.00 34.00,8.00 35.00,8.00 35.00,10.00 36.00,10.00 36.00,12.00 37.00,12.00 37.00,14.00 38.00,14.00 38.00,16.00 39.00,16.00 39.00,18.00 40.00,18.00 40.00,20.00 41.00,20.00 41.00,22.00 49.00,22.00 49.00,23.00 58.00,23.00 58.00,24.00 60.00,25.00 60.00,27.00 59.00,27.00 59.00,28.00 58.00,28.00 58.00,29.00 57.00,29.00 57.00,30.00 56.00,30.00 56.00,31.00 55.00,31.00 55.00,32.00 54.00,32.00 54.00,33.00 53.00,33.00 53.00,34.00 52.00,34.00 51.00,36.00 49.00,36.00 49.00,37.00 47.00,38.00 47.00,44.00 48.00,44.00 48.00,49.00 49.00,49.00 49.00,54.00 50.00,54.00 50.00,57.00 49.00,57.00 48.00,59.00 47.00,59.00 46.00,57.00 44.00,57.00 44.00,56.00 42.00,56.00 41.00,54.00 39.00,54.00 39.00,53.00 37.00,53.00 37.00,52.00 36.00,52.00 36.00,51.00 34.00,51.00 33.00,49.00 31.00,49.00 31.00,50.00 29.00,50.00 29.00,51.00 27.00,51.00 26.00,53.00 24.00,53.00 24.00,54.00 22.00,54.00 22.00,55.00 20.00,55.00 19.00,57.00 17.00,57.00 17.00,58.00 15.00,59.00 15.00,58.00 13.00,57.00 13.00,54.00 14.00,54.00 14.00,49.00 15.00,49.00 15.00,45.00 16.00,45.00 16.00,40.00 17.00,40.00 17.00,39.00 16.00,39.00 16.00,38.00 15.00,38.00 15.00,37.00 14.00,37.00 14.00,36.00 13.00,36.00 13.00,35.00 12.00,35.00 12.00,34.00 11.00,34.00 11.00,33.00 10.00,33.00 9.00,31.00 7.00,31.00 7.00,30.00 6.00,30.00 6.00,29.00 4.00,28.00Z" },
            { "help", "M13.33,9.49 14.43,9.49 14.43,8.39 15.53,8.39 15.53,7.29 16.63,7.29 16.63,6.20 17.73,6.20 18.82,4.00 45.18,4.00 45.18,5.10 46.27,5.10 46.27,6.20 47.37,6.20 47.37,7.29 48.47,7.29 48.47,8.39 50.67,9.49 50.67,28.16 49.57,28.16 49.57,29.25 47.37,29.25 47.37,30.35 46.27,30.35 45.18,32.55 42.98,32.55 42.98,33.65 41.88,33.65 40.78,35.84 38.59,35.84 38.59,36.94 37.49,36.94 37.49,43.53 34.20,43.53 26.51,43.53 26.51,32.55 27.61,32.55 27.61,31.45 29.80,31.45 29.80,30.35 30.90,30.35 32.00,28.16 34.20,28.16 34.20,27.06 35.29,27.06 36.39,24.86 38.59,24.86 38.59,23.76 39.69,23.76 39.69,13.88 38.59,13.88 38.59,12.78 37.49,12.78 37.49,13.88 25.41,13.88 25.41,12.78 24.31,12.78 24.31,13.88 23.22,13.88 23.22,20.47 13.33,20.47Z M26.51,50.12 37.49,50.12 37.49,60.00 26.51,60.00Z" },
            { "switch", "M5.08,20.15 6.15,20.15 6.15,19.08 7.23,19.08 7.23,18.00 8.31,18.00 8.31,16.92 9.38,16.92 9.38,15.85 10.46,15.85 10.46,14.77 11.54,14.77 11.54,13.69 12.62,13.69 12.62,12.62 13.69,12.62 13.69,11.54 14.77,11.54 14.77,10.46 15.85,10.46 15.85,9.38 16.92,9.38 16.92,8.31 18.00,8.31 18.00,7.23 19.08,7.23 19.08,6.15 20.15,6.15 21.23,4.00 22.31,4.00 22.31,5.08 24.46,6.15 24.46,15.85 57.85,15.85 57.85,16.92 58.92,16.92 58.92,23.38 24.46,23.38 24.46,32.00 16.92,32.00 16.92,30.92 15.85,30.92 15.85,29.85 14.77,29.85 14.77,28.77 13.69,28.77 13.69,27.69 12.62,27.69 12.62,26.62 11.54,26.62 11.54,25.54 10.46,25.54 10.46,24.46 9.38,24.46 9.38,23.38 8.31,23.38 7.23,21.23 5.08,21.23Z M6.15,40.62 39.54,40.62 39.54,39.54 40.62,39.54 40.62,32.00 41.69,32.00 41.69,33.08 42.77,33.08 42.77,32.00 46.00,32.00 46.00,33.08 48.15,33.08 48.15,34.15 49.23,34.15 49.23,35.23 50.31,35.23 50.31,36.31 51.38,36.31 51.38,37.38 52.46,37.38 52.46,38.46 53.54,38.46 54.62,40.62 56.77,40.62 56.77,41.69 58.92,42.77 58.92,43.85 57.85,43.85 57.85,44.92 56.77,44.92 56.77,46.00 54.62,47.08 54.62,48.15 53.54,48.15 53.54,49.23 52.46,49.23 52.46,50.31 51.38,50.31 51.38,51.38 50.31,51.38 50.31,52.46 49.23,52.46 49.23,53.54 48.15,53.54 48.15,54.62 47.08,54.62 47.08,55.69 46.00,55.69 46.00,56.77 44.92,56.77 44.92,57.85 43.85,57.85 42.77,60.00 40.62,60.00 40.62,48.15 8.31,48.15 8.31,47.08 6.15,48.15Z" },
            { "settings", "M4.00,26.19 10.34,26.19 10.34,24.08 11.40,24.08 11.40,21.96 12.45,21.96 12.45,19.85 11.40,19.85 11.40,18.79 9.28,17.74 9.28,14.57 10.34,14.57 10.34,13.51 11.40,13.51 11.40,12.45 12.45,12.45 12.45,11.40 13.51,11.40 14.57,9.28 16.68,9.28 16.68,10.34 18.79,10.34 19.85,12.45 21.96,12.45 21.96,11.40 24.08,11.40 24.08,10.34 26.19,10.34 26.19,4.00 37.81,4.00 37.81,10.34 38.87,10.34 38.87,11.40 42.04,11.40 42.04,12.45 44.15,12.45 44.15,11.40 45.21,11.40 46.26,9.28 49.43,9.28 49.43,10.34 50.49,10.34 50.49,11.40 51.55,11.40 51.55,12.45 52.60,12.45 52.60,13.51 53.66,13.51 53.66,14.57 55.77,15.62 55.77,16.68 54.72,16.68 54.72,17.74 53.66,17.74 53.66,18.79 51.55,19.85 51.55,21.96 52.60,21.96 52.60,24.08 53.66,24.08 53.66,26.19 58.94,26.19 58.94,27.25 60.00,27.25 60.00,37.81 58.94,37.81 53.66,37.81 53.66,40.98 52.60,40.98 52.60,43.09 51.55,43.09 51.55,44.15 52.60,44.15 52.60,45.21 53.66,45.21 53.66,46.26 54.72,46.26 55.77,48.38 54.72,48.38 54.72,49.43 53.66,49.43 53.66,50.49 52.60,50.49 52.60,51.55 51.55,51.55 51.55,52.60 50.49,52.60 49.43,54.72 47.32,54.72 46.26,52.60 44.15,52.60 44.15,51.55 42.04,51.55 42.04,52.60 38.87,52.60 38.87,53.66 37.81,53.66 37.81,60.00 26.19,60.00 26.19,53.66 25.13,53.66 25.13,52.60 23.02,52.60 23.02,51.55 19.85,51.55 19.85,52.60 17.74,52.60 16.68,54.72 14.57,54.72 14.57,53.66 13.51,53.66 13.51,52.60 12.45,52.60 12.45,51.55 11.40,51.55 11.40,50.49 10.34,50.49 10.34,49.43 8.23,48.38 8.23,47.32 9.28,47.32 9.28,46.26 10.34,46.26 10.34,45.21 12.45,44.15 12.45,42.04 10.34,40.98 10.34,37.81 7.17,37.81 7.17,36.75 4.00,36.75Z M19.85,28.30 19.85,35.70 20.91,35.70 20.91,37.81 21.96,37.81 21.96,39.92 23.02,39.92 24.08,42.04 26.19,42.04 26.19,43.09 28.30,43.09 28.30,44.15 35.70,44.15 35.70,43.09 37.81,43.09 37.81,42.04 39.92,42.04 39.92,40.98 42.04,39.92 42.04,37.81 43.09,37.81 43.09,35.70 44.15,35.70 44.15,29.36 43.09,29.36 43.09,26.19 42.04,26.19 42.04,25.13 40.98,25.13 40.98,24.08 39.92,24.08 39.92,23.02 38.87,23.02 37.81,20.91 34.64,20.91 34.64,19.85 29.36,19.85 29.36,20.91 27.25,20.91 27.25,21.96 25.13,21.96 25.13,23.02 24.08,23.02 24.08,24.08 23.02,24.08 23.02,25.13 20.91,26.19 20.91,28.30Z" },
            { "exit", "M4.00,10.50 5.00,10.50 5.00,9.50 6.00,9.50 7.00,7.50 33.00,7.50 33.00,6.50 34.00,6.50 34.00,7.50 36.00,7.50 36.00,8.50 37.00,8.50 37.00,10.50 38.00,10.50 38.00,11.50 37.00,11.50 37.00,22.50 32.00,22.50 32.00,12.50 10.00,12.50 10.00,52.50 11.00,52.50 32.00,52.50 32.00,51.50 33.00,51.50 33.00,41.50 37.00,41.50 37.00,55.50 36.00,55.50 35.00,57.50 8.00,57.50 8.00,56.50 6.00,56.50 6.00,55.50 5.00,55.50 5.00,53.50 4.00,53.50Z M26.00,29.50 42.00,29.50 42.00,28.50 44.00,28.50 44.00,29.50 47.00,29.50 47.00,28.50 48.00,28.50 48.00,26.50 47.00,26.50 47.00,25.50 45.00,24.50 45.00,20.50 46.00,20.50 46.00,19.50 48.00,19.50 48.00,20.50 49.00,20.50 49.00,21.50 50.00,21.50 50.00,22.50 51.00,22.50 51.00,23.50 52.00,23.50 52.00,24.50 53.00,24.50 53.00,25.50 54.00,25.50 54.00,26.50 55.00,26.50 55.00,27.50 56.00,27.50 56.00,28.50 57.00,28.50 57.00,29.50 58.00,29.50 58.00,30.50 60.00,31.50 59.00,33.50 58.00,33.50 58.00,34.50 57.00,34.50 57.00,35.50 56.00,35.50 56.00,36.50 55.00,36.50 55.00,37.50 54.00,37.50 54.00,38.50 53.00,38.50 53.00,39.50 52.00,39.50 52.00,40.50 51.00,40.50 51.00,41.50 50.00,41.50 50.00,42.50 49.00,42.50 48.00,44.50 46.00,44.50 46.00,43.50 45.00,43.50 44.00,41.50 46.00,40.50 46.00,38.50 48.00,37.50 48.00,35.50 26.00,35.50Z" },
            { "close", "M14,10 32,28 50,10 54,14 36,32 54,50 50,54 32,36 14,54 10,50 28,32 10,14Z" },
            { "cloud", "M15,53 8,51 4,45 4,38 8,32 15,29 17,19 24,12 34,10 43,13 48,20 49,27 56,30 61,36 61,44 57,50 50,53Z M22,37 26,33 32,39 44,27 48,31 32,47Z" },
            { "pin", "M32,3 43,6 51,14 54,24 53,34 47,44 32,61 17,44 11,34 10,24 13,14 21,6Z M32,16 25,19 22,26 25,33 32,36 39,33 42,26 39,19Z" },
            { "shield", "M32,3 57,12 57,32 52,43 43,52 32,61 21,52 12,43 7,32 7,12Z M17,30 22,25 29,32 42,18 47,23 29,43Z" },
        };

        /// <summary>
        /// Runs at the subsystem registration step on startup, so textures from an earlier play
        /// session are destroyed and the caches start empty even when statics survive between
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Textures are destroyed before the dictionaries are cleared; clearing first would
            // drop the last references to hidden objects that are never unloaded automatically.
            foreach (Texture2D texture in surfaces.Values) Release(texture);
            foreach (Texture2D glyph in icons.Values) Release(glyph);
            Release(crystal);
            surfaces.Clear();
            icons.Clear();
            crystal = null;
        }

        private static void Release(Texture2D texture)
        {
            // Unity's overloaded bool test treats both null and already-destroyed textures as
            // false, so double release is skipped.
            if (!texture) return;

            // Object.Destroy cannot be used outside play mode, so the editor path destroys at once
            // instead of at the end of the frame.
            if (Application.isPlaying)
                Object.Destroy(texture);
            else
                Object.DestroyImmediate(texture);
        }

        /// <summary>
        /// IMGUI calls OnGUI for layout and input events as well, and only Repaint should draw;
        /// empty rects and zero or negative alpha are skipped because they would produce nothing
        /// visible.
        /// </summary>
        private static bool Paint(Rect r, float alpha = 1)
        {
            return Event.current != null
                && Event.current.type == EventType.Repaint
                && r.width > 0
                && r.height > 0
                && alpha > 0;
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into 0–1 channels; for example 0x424B70 gives red 0x42 = 66, which
        /// becomes 66/255 ≈ 0.259, with green 75/255 and blue 112/255.
        /// </summary>
        private static Color Hex(uint rgb, float alpha = 1) => new Color(
            ((rgb >> 16) & 255) / 255f,
            ((rgb >> 8) & 255) / 255f,
            (rgb & 255) / 255f,
            alpha);

        /// <summary>
        /// Wraps a finished pixel buffer in an uncompressed texture without mipmaps; pixels must
        /// hold exactly width × height entries, stored bottom row first.
        /// </summary>
        private static Texture2D Texture(string name, int width, int height, Color32[] pixels)
        {
            // HideAndDontSave keeps the texture out of scenes and saved assets and away from
            // automatic unloading, so Release is its only cleanup.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "Pause menu / " + name,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 0,
            };
            texture.SetPixels32(pixels);
            // Uploads without generating mipmaps and frees the CPU copy, so the pixels can't be
            // read or changed afterwards; changing a shape means building a new texture.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Returns how far a point lies inside a rectangle whose top-left and bottom-right corners
        /// are cut off at 45°, negative outside. The diagonal terms are scaled by 1/√2 to give true
        /// perpendicular distance: with cut 18, the pixel centre (0.5, 0.5) gives (1 − 18) × 0.707
        /// ≈ −12, so it is outside, and (9, 9) lies exactly on the cut.
        /// </summary>
        private static float CutDistance(float x, float y, float width, float height, float cut)
        {
            float edges = Mathf.Min(Mathf.Min(x, width - x), Mathf.Min(y, height - y));
            float topLeft = (x + y - cut) * 0.70710677f;
            float bottomRight = (width - x + height - y - cut) * 0.70710677f;
            return Mathf.Min(edges, Mathf.Min(topLeft, bottomRight));
        }

        /// <summary>
        /// Signed distance to a rounded rectangle, positive inside. For a 256×64 texture with
        /// radius 6, the centre (128, 32) gives ax = −122 and ay = −26, so the result is 6 + 26 =
        /// 32, its distance to the top and bottom edges. The corner pixel (0.5, 0.5) gives ax = ay
        /// = 5.5 and 6 − √60.5 ≈ −1.78, so it is outside.
        /// </summary>
        private static float RoundedDistance(float x, float y, float width, float height, float radius)
        {
            float ax = Mathf.Abs(x - width * 0.5f) - (width * 0.5f - radius);
            float ay = Mathf.Abs(y - height * 0.5f) - (height * 0.5f - radius);
            float ox = Mathf.Max(ax, 0);
            float oy = Mathf.Max(ay, 0);
            return radius - Mathf.Sqrt(ox * ox + oy * oy) - Mathf.Min(Mathf.Max(ax, ay), 0);
        }

        /// <summary>
        /// Builds one surface shape at fixed texel sizes, since Slice stretches only the middle
        /// sections and keeps the corners at texel scale.
        /// </summary>
        private static Texture2D SurfaceTexture(Surface kind)
        {
            // The second test rebuilds a cached texture that has been destroyed since it was
            // stored.
            if (surfaces.TryGetValue(kind, out Texture2D cached) && cached) return cached;

            // Frame and Card are 128×128 because their slice borders are 22 and 10; every other
            // kind is a wide 256×64 strip sized for rows.
            bool square = kind == Surface.Frame || kind == Surface.Card;
            int width = square ? 128 : 256;
            int height = square ? 128 : 64;
            Color top = Hex(0x1C223B);
            Color bottom = Hex(0x161B31);
            Color ring = Hex(0x424B70);

            // Kinds with no case here keep the defaults above. Press is pure black because Row
            // draws it at a low alpha only to darken.
            switch (kind)
            {
                case Surface.Frame: top = Hex(0x151A31); bottom = Hex(0x12172B); ring = Hex(0x354164); break;
                case Surface.Card: top = Hex(0x20273F); bottom = Hex(0x1C233B); ring = Hex(0x566186); break;
                case Surface.Primary: top = Hex(0xFFF7E2); bottom = Hex(0xF8EFD9); ring = Hex(0xFFF8E5); break;
                case Surface.Danger: top = bottom = Hex(0x181C32); ring = Hex(0x373C5A); break;
                case Surface.Hover: top = Hex(0x393652); bottom = Hex(0x2E304A); ring = Hex(0x7B79A1); break;
                case Surface.PrimaryHover: top = Hex(0xFFFAED); bottom = Hex(0xFFF5DD); ring = Hex(0xDCC3FF); break;
                case Surface.DangerHover: top = Hex(0x3C2F43); bottom = Hex(0x302A3C); ring = Hex(0x986F83); break;
                case Surface.Press: top = bottom = ring = Color.black; break;
            }

            // Pixels outside the shape are skipped and stay default(Color32), which is fully
            // transparent.
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float distance = kind == Surface.Frame
                        ? CutDistance(px, py, width, height, 18)
                        : RoundedDistance(px, py, width, height, kind == Surface.Card ? 5 : 6);
                    // Frame uses the cut-corner shape with an 18-unit cut; Card uses radius 5 and
                    // row kinds radius 6. These fit inside the slice borders Frame, Card and Row
                    // pass to Slice (22, 10 and 9), so corners never reach the stretched middle.
                    if (distance < 0) continue;

                    // y counts from the top of the image because of the row flip below, so t runs
                    // from top colour to bottom colour.
                    float t = py / height;
                    Color c = Color.Lerp(top, bottom, t);
                    if (kind != Surface.Press)
                    {
                        // Pixels within ringWidth of the outline take the ring colour; Frame gets
                        // a thicker 1.5-texel ring.
                        float ringWidth = kind == Surface.Frame ? 1.5f : 1;
                        if (distance < ringWidth) c = ring;
                        if (kind == Surface.Frame)
                        {
                            // Frame also gets an accent along its right edge and along the cut
                            // bottom-right corner.
                            bool rightGlow = px > width - 3;
                            // The diagonal test uses an unscaled x + y measure, so 4.25 units
                            // equal about 4.25 × 0.707 ≈ 3 texels perpendicular to the cut,
                            // matching the 3-texel right edge.
                            bool cutGlow = px > width - 20 && py > height - 20
                                && width - px + height - py - 18 < 4.25f;
                            if (rightGlow || cutGlow) c = Hex(0xBE96EC);
                        }
                    }
                    // Antialiases the outline: distance 0 gives alpha 0.5, 0.5 or more gives full
                    // alpha, and −0.5 would give 0, although negative distances were already
                    // skipped.
                    c.a = Mathf.Clamp01(distance + 0.5f);
                    // Texture2D rows start at the bottom, so row y is written to height − 1 − y to
                    // keep the image upright.
                    pixels[(height - 1 - y) * width + x] = c;
                }
            }

            Texture2D result = Texture(kind.ToString(), width, height, pixels);
            surfaces[kind] = result;
            return result;
        }

        /// <summary>
        /// Nine-slice draw: corners keep their texel size, edges stretch along one axis and the
        /// centre stretches both ways. border is measured in both screen pixels and texels; the
        /// texel borders come from the unclamped value, so when the rect is too small the corner
        /// artwork is squeezed into the smaller screen corner.
        /// </summary>
        private static void Slice(Rect r, Texture2D texture, float border, float alpha)
        {
            if (!texture || alpha <= 0) return;

            // Each screen border is capped at 45% of the rect so opposite corners never overlap;
            // with border 22 and a rect 40 tall, the vertical border becomes 18 and the middle row
            // is 4.
            float left = Mathf.Min(border, r.width * 0.45f);
            float bottom = Mathf.Min(border, r.height * 0.45f);
            float side = border / texture.width;
            float vertical = border / texture.height;
            Color previous = GUI.color;
            try
            {
                // Only the alpha is scaled, so any tint already on GUI.color is kept; the finally
                // block restores it even if drawing throws.
                GUI.color = previous * new Color(1, 1, 1, Mathf.Clamp01(alpha));
                for (int row = 0; row < 3; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        float x = column == 0 ? r.x : column == 1 ? r.x + left : r.xMax - left;
                        float y = row == 0 ? r.y : row == 1 ? r.y + bottom : r.yMax - bottom;
                        float width = column == 1 ? r.width - left * 2 : left;
                        float height = row == 1 ? r.height - bottom * 2 : bottom;
                        // Skips sections that have collapsed to nothing, such as the middle column
                        // when the rect is exactly two borders wide.
                        if (width <= 0 || height <= 0) continue;

                        float u = column == 0 ? 0 : column == 1 ? side : 1 - side;
                        // GUI y grows downward while texture v grows upward, so the top screen row
                        // samples the top of the texture, from v = 1 − vertical, and the bottom
                        // row starts at v = 0.
                        float v = row == 0 ? 1 - vertical : row == 1 ? vertical : 0;
                        GUI.DrawTextureWithTexCoords(
                            new Rect(x, y, width, height),
                            texture,
                            new Rect(u, v, column == 1 ? 1 - side * 2 : side, row == 1 ? 1 - vertical * 2 : vertical),
                            true);
                    }
                }
            }
            finally { GUI.color = previous; }
        }

        /// <summary>
        /// Draws the cut-corner panel; the 22-texel border covers the 18-unit cut plus the ring and
        /// right-edge accent.
        /// </summary>
        public static void Frame(Rect r, float alpha)
        {
            if (!Paint(r, alpha)) return;
            Slice(r, SurfaceTexture(Surface.Frame), 22, alpha);
        }

        /// <summary>
        /// Draws the rounded inner card with a 10-texel border around its radius-5 corners.
        /// </summary>
        public static void Card(Rect r, float alpha)
        {
            if (!Paint(r, alpha)) return;
            Slice(r, SurfaceTexture(Surface.Card), 10, alpha);
        }

        /// <summary>
        /// Layers a button row from the bottom up: an opaque base for primary rows, then a hover
        /// overlay, a press darkening and, for other rows, a bottom rule. hover and press are 0–1
        /// blend amounts, and values at or below 0.001 skip their layer. danger changes only the
        /// hover colour and is ignored when primary is true.
        /// </summary>
        public static void Row(Rect r, bool primary, bool danger, float hover, float press, float alpha)
        {
            if (!Paint(r, alpha)) return;

            // Non-primary rows get no base fill, so their background shows through until hover
            // fades in.
            if (primary) Slice(r, SurfaceTexture(Surface.Primary), 9, alpha);
            hover = Mathf.Clamp01(hover);
            if (hover > 0.001f)
            {
                // Primary takes precedence over danger in choosing the hover surface.
                Surface kind = primary ? Surface.PrimaryHover : danger ? Surface.DangerHover : Surface.Hover;
                Slice(r, SurfaceTexture(kind), 9, hover * alpha);
            }
            // Press is scaled to at most 15% opacity, so a full press only slightly darkens the
            // row.
            if (press > 0.001f)
                Slice(r, SurfaceTexture(Surface.Press), 9, Mathf.Clamp01(press) * 0.15f * alpha);
            // A 1-pixel rule inset 1 pixel on each side along the bottom edge, faded as hover
            // rises; at hover 1 its alpha is 0 and Quad skips it.
            if (!primary)
                Quad(new Rect(r.x + 1, r.yMax - 1, Mathf.Max(0, r.width - 2), 1), Hex(0x465274, alpha * 0.7f * (1 - hover)));
        }

        /// <summary>
        /// Fills a rect with a solid colour by tinting Unity's built-in white texture.
        /// </summary>
        private static void Quad(Rect r, Color color)
        {
            if (!Paint(r, color.a)) return;
            Color previous = GUI.color;
            try { GUI.color = previous * color; GUI.DrawTexture(r, Texture2D.whiteTexture); }
            finally { GUI.color = previous; }
        }

        /// <summary>
        /// Draws a horizontal line at most 1 pixel thick starting at the rect's vertical centre,
        /// whatever the rect's height.
        /// </summary>
        public static void Divider(Rect r, Color color)
        {
            if (!Paint(r, color.a)) return;
            // Paint already passed, so r.height is positive and the thickness Mathf.Min(1,
            // r.height) stays above zero.
            Quad(new Rect(r.x, r.center.y, r.width, Mathf.Min(1, r.height)), color);
        }

        /// <summary>
        /// Draws a named glyph tinted by color, scaled to fit inside r while keeping its square
        /// shape. Unknown keys and empty keys draw nothing.
        /// </summary>
        public static void Icon(Rect r, string key, Color color)
        {
            if (!Paint(r, color.a) || string.IsNullOrEmpty(key)) return;
            // Glyphs are rasterized on first use per key; a destroyed cached glyph fails the bool
            // test and is rebuilt.
            if (!icons.TryGetValue(key, out Texture2D glyph) || !glyph)
            {
                // Unknown keys return here without caching anything, so each later call repeats
                // the lookup.
                if (!IconPaths.TryGetValue(key, out string path)) return;
                glyph = Mask(key, path);
                icons[key] = glyph;
            }
            Color previous = GUI.color;
            try { GUI.color = previous * color; GUI.DrawTexture(r, glyph, ScaleMode.ScaleToFit, true); }
            finally { GUI.color = previous; }
        }

        /// <summary>
        /// Draws a procedurally built two-tone gem stretched to fill r, tinted by color.
        /// </summary>
        public static void Crystal(Rect r, Color color)
        {
            if (!Paint(r, color.a)) return;

            // The 64×64 texture is built only once; later calls reuse it until Reset or
            // destruction.
            if (!crystal)
            {
                Color32[] pixels = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x + 0.5f) / 64;
                        float v = (y + 0.5f) / 64;
                        // edge is the horizontal margin to the outline in UV units: the half-width
                        // grows linearly from 0 at the top to 0.49 at v = 0.43, then shrinks to 0
                        // at the bottom. At v = 0.43 and u = 0.5 edge is 0.49, the widest point.
                        float edge = (v < 0.43f ? v / 0.43f : (1 - v) / 0.57f) * 0.49f - Mathf.Abs(u - 0.5f);
                        if (edge < 0) continue;
                        // Four facets are coloured by quadrant, upper or lower against left or
                        // right of the centre line, with v counted from the top.
                        Color c = v < 0.43f ? u < 0.5f ? Hex(0xF2D8FF) : Hex(0xB88BE9) : u < 0.5f ? Hex(0x925CCE) : Hex(0x593780);
                        if (Mathf.Abs(u - 0.5f) < 0.022f) c = Hex(0xE3C5FF);
                        if (edge < 0.018f) c = Hex(0xE5C6FF);
                        // edge × 64 converts UV units to texels, so the outline is antialiased
                        // over about one texel as in SurfaceTexture.
                        c.a = Mathf.Clamp01(edge * 64 + 0.5f);
                        pixels[(63 - y) * 64 + x] = c;
                    }
                }
                crystal = Texture("faceted crystal", 64, 64, pixels);
            }

            Color previous = GUI.color;
            try { GUI.color = previous * color; GUI.DrawTexture(r, crystal); }
            finally { GUI.color = previous; }
        }

        /// <summary>
        /// Turns an IconPaths string into a 96×96 white texture whose alpha is the polygon
        /// coverage. Malformed numbers make float.Parse throw, and a point without a comma throws
        /// an index error.
        /// </summary>
        private static Texture2D Mask(string key, string path)
        {
            List<Vector2[]> polygons = new List<Vector2[]>();
            // Each M starts a new polygon; trimming then removing the trailing Z leaves only point
            // pairs, and the empty piece before the first M is skipped.
            foreach (string part in path.Split('M'))
            {
                string cleaned = part.Trim().TrimEnd('Z');
                if (cleaned.Length == 0) continue;
                // Invariant culture keeps the decimal point parsing the same whatever the system
                // locale.
                string[] points = cleaned.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                Vector2[] polygon = new Vector2[points.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    string[] xy = points[i].Split(',');
                    polygon[i] = new Vector2(
                        float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
                }
                // Pieces with fewer than three points enclose no area and are dropped.
                if (polygon.Length > 2) polygons.Add(polygon);
            }

            // Samples the 64-unit space at 192 × 192 (3 samples per unit) and then averages each
            // 2×2 block into one of the 96 × 96 output pixels.
            const int resolution = 192;
            const int outputSize = 96;
            const int sampleCount = (resolution / 2) * (resolution / 2);
            byte[] density = new byte[sampleCount];
            // Reused for every scanline; crossings from all polygons share one list, so
            // overlapping subpaths fill by the even-odd rule and an inner polygon cuts a hole.
            List<float> crossings = new List<float>(256);
            for (int sampleY = 0; sampleY < resolution; sampleY++)
            {
                // Samples at the centre of each row in path units; for row 0 that is 0.5 × 64 /
                // 192 ≈ 0.167.
                float y = ((sampleY + 0.5f) * 64f) / resolution;
                crossings.Clear();
                foreach (Vector2[] polygon in polygons)
                {
                    for (int current = 0, previous = polygon.Length - 1; current < polygon.Length; previous = current++)
                    {
                        Vector2 a = polygon[current];
                        Vector2 b = polygon[previous];
                        // An edge counts only when its ends lie on opposite sides of the scanline,
                        // with the comparison half-open so a shared vertex is counted once.
                        // Horizontal edges never pass this test, so the division never has a zero
                        // denominator.
                        if ((a.y > y) != (b.y > y))
                            crossings.Add((b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x);
                    }
                }
                // After sorting, each pair of crossings bounds one filled span.
                crossings.Sort();
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    // Converts a crossing to the first sample whose centre lies at or beyond it: x
                    // = 10 gives 10 × 3 − 0.5 = 29.5, rounded up to 30, whose centre 30.5 / 3 ≈
                    // 10.17 is past the edge. Clamping keeps spans inside 0–192.
                    int from = Mathf.Clamp(Mathf.CeilToInt(crossings[i] * resolution / 64f - 0.5f), 0, resolution);
                    int to = Mathf.Clamp(Mathf.CeilToInt(crossings[i + 1] * resolution / 64f - 0.5f), 0, resolution);
                    for (int sampleX = from; sampleX < to; sampleX++)
                        density[(sampleY / 2) * (resolution / 2) + sampleX / 2]++;
                }
            }

            // Each density cell counts 0–4 covered samples, since spans on one row never overlap
            // and a 2×2 block spans two rows.
            Color32[] pixels = new Color32[outputSize * outputSize];
            for (int y = 0; y < outputSize; y++)
            {
                for (int x = 0; x < outputSize; x++)
                {
                    byte coverage = density[y * (resolution / 2) + x];
                    // Coverage 0–4 maps to alpha 0, 63, 127, 191 or 255; path y grows downward
                    // while texture rows start at the bottom, so rows are flipped.
                    pixels[(outputSize - 1 - y) * outputSize + x] = new Color32(255, 255, 255, (byte)(coverage * 255 / 4));
                }
            }
            // The mask is pure white so Icon's GUI.color tint sets the final colour.
            return Texture("glyph " + key, outputSize, outputSize, pixels);
        }
    }
}
