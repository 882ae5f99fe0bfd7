/*
 * A model that is parsed from its file as soon as it is constructed.
 */
namespace LibCalvevik
{
    public class CarModel : ModelObject
    {
        public CarModel(string filePath)
        {
            FilePath = filePath;
            Parse();
        }
    }
}
