/*
 * A width and height pair that can only be set through the constructors and grown with Add.
 * IsLargerThan is true when either dimension exceeds the other's, so (10, 1) and (1, 10) are each
 * larger than the other.
 */
namespace ArchiveCatalog
{
    public class Measure
    {
        public int GetWidth()
        {
            return this.width;
        }

        private void SetWidth(int value)
        {
            this.width = value;
        }

        public int GetHeight()
        {
            return this.height;
        }

        private void SetHeight(int value)
        {
            this.height = value;
        }

        public Measure()
          : this(0, 0)
        {
        }

        public Measure(int width, int height)
        {
            this.SetWidth(width);
            this.SetHeight(height);
        }

        public bool IsLargerThan(Measure other)
        {
            return this.GetWidth() > other.GetWidth() || this.GetHeight() > other.GetHeight();
        }

        /// <summary>
        /// Adds the other's dimensions into this instance in place, leaving the other unchanged.
        /// </summary>
        public void Add(Measure other)
        {
            this.SetWidth(this.GetWidth() + other.GetWidth());
            this.SetHeight(this.GetHeight() + other.GetHeight());
        }

        private int width;
        private int height;
    }
}
