namespace DDSUtil
{
    /// <summary>
    /// Two values kept together, such as a sample and its SampleInfo.
    /// </summary>
    public class Pair<A, B>
    {
        private A first;
        private B second;

        public A First
        {
            get { return this.first; }
        }

        public B Second
        {
            get { return this.second; }
        }

        public Pair(A first, B second)
        {
            this.first = first;
            this.second = second;
        }
    }
}
