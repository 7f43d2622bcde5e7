namespace JALRINIX.Station.Security
{
    public class OperationViewModel
    {
        private string _description;

        public string Name { get; set; }

        public string Label
        {
            get { return _description ?? Name; }
            set { _description = value; }
        }

        public string Description { get; set; }
    }
}
