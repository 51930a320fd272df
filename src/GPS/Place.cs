/*
 * A named point with integer coordinates; IsEmpty detects the all-default value readers return.
 */
namespace Zentevo.Tools.GPS
{
	public struct Place
	{
        public int latitude;
        public int longitude;
        public string name;

        public bool IsEmpty
        {
            get { return latitude == 0 && longitude == 0 && name == null; }
        }
    }
}
