// Stand-in for the native story renderer component (StoryRendererComponent): the video properties it reads, here
// from the MP4's boxes.
namespace StoryRendererComponent
{
    public sealed class VideoProperties
    {
        public uint Width { get; private set; }

        public uint Height { get; private set; }

        /// <summary>Reads the video's size; false when the file is no MP4 with a picture track.</summary>
        public bool Read(string path)
        {
            try
            {
                var properties = Windows.Storage.FileProperties.VideoProperties.Read(path);
                Width = properties.Width;
                Height = properties.Height;
                return Width > 0 && Height > 0;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
        }
    }
}
