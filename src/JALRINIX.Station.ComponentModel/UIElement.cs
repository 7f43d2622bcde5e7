/*
 * Enums used for form rendering. The StringEnumConverter writes FormInputType to JSON as its
 * EnumMember strings, which match HTML input type names such as "datetime-local". Some members
 * carry an HtmlAttr ValueTypeName that GetHtmlAttrValue can read. Members marked IgnoreDataMember
 * are dropped by ToValueOptions. BtnAction and FormMode are plain enums without attributes.
 */
using System;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace JALRINIX.Station.ComponentModel
{
    [JsonConverter(typeof(StringEnumConverter))]
    [DataContract]
    public enum FormInputType
    {
        [EnumMember(Value = "text")]
        [DataAnnotations.HtmlAttr(Name="ValueTypeName",Value="System.String")]Text,
        [EnumMember(Value = "password")]
        [DataAnnotations.HtmlAttr(Name="ValueTypeName",Value="System.String")]Password,
        [EnumMember(Value = "datetime-local")]
        [DataAnnotations.HtmlAttr(Name="ValueTypeName",Value="System.DateTime")]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name="Datetime-local")]Datetimelocal,
        [EnumMember(Value = "date")]Date,
        [EnumMember(Value = "month")]Month,
        [EnumMember(Value = "time")]Time,
        [EnumMember(Value = "week")]Week,
        [EnumMember(Value = "number")]Number,
        [EnumMember(Value = "email")]Email,
        [EnumMember(Value = "url")]Url,
        [EnumMember(Value = "color")]Color,
        [EnumMember(Value = "textarea")]Textarea,
        [EnumMember(Value = "select")]Select,
        [EnumMember(Value = "multiselect")]Multiselect,
        [EnumMember(Value = "checkbox")]Checkbox,
        [EnumMember(Value = "radio")]Radio,
        /// <summary>
        /// IgnoreDataMember keeps this member and InlineRadio out of ToValueOptions lists, while
        /// the JSON converter still writes their EnumMember strings.
        /// </summary>
        [EnumMember(Value = "inlineCheckbox")][IgnoreDataMember]InlineCheckbox,
        [EnumMember(Value = "inlineRadio")][IgnoreDataMember]InlineRadio,
         [EnumMember(Value = "hidden")]Hidden
     }

    public enum BtnAction
    {
         Details, Edit, Create, Save, Delete, Design, Preview, Open, Close, Accept, Reject, Back

    }

    public enum FormMode
    {
        Details,
        Edit,
        Create
    }
}
