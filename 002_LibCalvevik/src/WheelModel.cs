namespace LibCalvevik
{
    /// <summary>
    /// The model for the front and rear wheels of the car.
    /// </summary>
    public class WheelModel : ModelObject
    {
        public WheelModel(string filePath)
        {
            FilePath = filePath;
            Parse();
        }

        /// <summary>
        /// Returns the file name of the texture used by the wheels.
        /// </summary>
        /// <remarks>A wheel model can only use one texture.</remarks>
        public string GetWheelTextureName()
        {
            if (Textures.Count != 1)
                return null;

            return Textures[0];
        }
    }
}
