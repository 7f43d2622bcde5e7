/*
 * Extends ViewBase over JobTemplate with a Guid key to present a template for display. The Display
 * and GridDisplay attributes mark which properties appear in forms and which in grid columns.
 */
using JALRINIX.Station.ComponentModel;
using JALRINIX.Station.ComponentModel.DataAnnotations;
using System.ComponentModel;
using DisplayAttribute = System.ComponentModel.DataAnnotations.DisplayAttribute;

namespace JALRINIX.Station.Jobs.Models
{
    [DisplayName("Job Template")]
    public class JobTemplateViewModel : ViewBase<JobTemplate, System.Guid>
    {
        public JobTemplateViewModel() { }

        public JobTemplateViewModel(JobTemplate model) : base(model) { }

        [Display, GridDisplay]
        public string Name { get; set; }

        [Display, GridDisplay]
        public string Description { get; set; }

        public virtual JobType JobType { get; set; }

        [Display(Name = "Job Type"), GridDisplay(Title = "Job Type")]
        public string JobTypeName => this.JobType?.Name;

        [Display]
        public bool ManualEnabled { get; set; }

        [Display]
        public string ManualOperationRequirement { get; set; }

        [Display, GridDisplay]
        public bool Disabled { get; set; }

        public override JobTemplate ToModel()
        {
            return null;
        }
    }
}
