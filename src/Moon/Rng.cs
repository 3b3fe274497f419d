namespace Moon
{
    /// <summary>
    /// IRng over System.Random; the same seed gives the same sequence.
    /// </summary>
    public class Rng : IRng
    {
        private readonly System.Random m_random;

        public Rng(int seed)
        {
            m_random = new System.Random(seed);
        }

        public float Range(float min, float max)
        {
            return min + (float)m_random.NextDouble() * (max - min);
        }
    }
}
