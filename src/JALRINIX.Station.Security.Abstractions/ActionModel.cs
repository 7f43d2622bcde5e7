/*
 * Carries an area, controller and action name so they can be authorized like any other resource.
 */
namespace JALRINIX.Station.Security
{
    public class ActionModel
    {
        public string AreaName { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
    }
}
