/*
 * Describes an operation for display. Label returns Name until a non-null label is set, and
 * setting null brings the fallback back.
 */
namespace JALRINIX.Station.Security
{
    public class OperationViewModel
    {
        private string _label;

        public string Name { get; set; }

        public string Label
        {
            get { return _label ?? Name; }
            set { _label = value; }
        }

        public string Description { get; set; }
    }
}
