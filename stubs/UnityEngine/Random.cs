// Stand-in for the Unity engine's Random (UnityEngine): one System.Random.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        /// <summary>0..1, both ends included (24-bit steps).</summary>
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);

        /// <summary>Float range: min and max both included.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>Int range: max excluded; min when the range is empty.</summary>
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }
}
