namespace Babbel.Models
{
    /// <summary>
    /// Reprsents a unit of an image.
    /// </summary>
    public class Pixel
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is checked.
        /// </summary>
        public bool IsChecked { get; set; }
    }
}
