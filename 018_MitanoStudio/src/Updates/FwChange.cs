/*
 * Plain record of one firmware change entry, with a number, a short name and a description, set
 * through properties or the three-argument constructor.
 */
namespace Telmevio.SKZV110.Configuration.Updates
{
    public class FwChange
    {
        public int Num { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public FwChange()
        {
        }

        public FwChange(int num, string name, string desc)
        {
            Num = num;
            Name = name;
            Description = desc;
        }
    }
}
