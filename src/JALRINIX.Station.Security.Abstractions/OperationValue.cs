/*
 * Holds one named operation's on/off value and whether it was inherited.
 */
namespace JALRINIX.Station.Security
{
    public class OperationValue
    {
        public string Name { get; set; }

        public bool Value { get; set; }

        public bool Inherited { get; set; }
    }
}
