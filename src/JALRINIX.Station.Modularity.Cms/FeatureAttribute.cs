using System;

namespace JALRINIX.Station.Modularity.Cms
{
    /// <summary>
    /// Names a module's feature and the features it depends on (which the host adds before it).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class FeatureAttribute : Attribute
    {
        public string Name { get; set; }
        /// <summary>
        /// Empty by default, so a feature without dependencies needs no list.
        /// </summary>
        public string[] Dependencies { get; set; } = new string[0];
    }
}
