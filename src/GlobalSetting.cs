/*
 * Holds one named setting for XmlSerializer: the name becomes the "name" attribute and the value
 * the element's text.
 */
using System;
using System.Xml.Serialization;

namespace LanvoTro.Cleaner
{
    [Serializable]
    public class GlobalSetting
    {
        [XmlAttribute("name")]
        public string SettingName
        {
            get;
            set;
        }
        [XmlText]
        public string SettingValue
        {
            get;
            set;
        }
    }
}
