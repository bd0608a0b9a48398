/*
 * Declares enums for an output mode and a held parameter; the class itself holds no state.
 */
using Gtk;
using Cairo;
using System.Xml.Serialization;


namespace LanviVel.PWM
{
    public class Config
    {
        public enum Mode
        {
            Disabled = 0,
            Continous,
            Single_Shot
        };

        public enum HoldParam
        {
            Width = 0,
            DutyCycle,
        };

        public Config()
        {
        }
    }

}
