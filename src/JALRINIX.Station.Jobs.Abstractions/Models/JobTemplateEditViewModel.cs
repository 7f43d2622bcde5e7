/*
 * Holds the editable fields of a job template for a form, with display and input-type attributes.
 * The JobTypeId select draws its options from JobTypes, which
 * JobTemplateManager.CreateEditViewAsync fills.
 */
using JALRINIX.Station.ComponentModel;
using JALRINIX.Station.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace JALRINIX.Station.Jobs.Models
{
    public class JobTemplateEditViewModel : ViewBase<JobTemplate, Guid>
    {
        public JobTemplateEditViewModel() { }

        public JobTemplateEditViewModel(JobTemplate model) : base(model)
        {
        }

        [Display]
        public string Name { get; set; }

        [Display]
        public string Description { get; set; }

        [Display(Name = "Job Type")]
        [HtmlTag(Type = FormInputType.Select, ValueOptions = nameof(JobTypes))]
        public Guid JobTypeId { get; set; }

        /// <summary>
        /// Only feeds the dropdown; ToModel does not carry it into the JobTemplate.
        /// </summary>
        public virtual IEnumerable<ValueOption> JobTypes { get; set; }

        [Display]
        [HtmlTag(Type = FormInputType.Checkbox)]
        public bool ManualEnabled { get; set; }

        [Display]
        public string ManualOperationRequirement { get; set; }

        [Display]
        [HtmlTag(Type = FormInputType.Checkbox)]
        public bool Disabled { get; set; }

        /// <summary>
        /// Maps the form fields back onto a new JobTemplate. Parameters and SerializedData are not
        /// set here, so a template built from this view carries neither.
        /// </summary>
        public override JobTemplate ToModel()
        {
            return new JobTemplate
            {
                Id = Id,
                Description = Description,
                JobTypeId = JobTypeId,
                Name = Name,
                ManualEnabled = ManualEnabled,
                ManualOperationRequirement = ManualOperationRequirement,
                Disabled = Disabled
            };
        }
    }
}
