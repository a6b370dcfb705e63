using System;
using System.Globalization;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>
    /// Class representing a measuring unit.
    /// </summary>
    /// <remarks>
    /// A <see cref="MeasuringUnit"/> can be converted to and from the SI standard unit.
    /// </remarks>
    public sealed class MeasuringUnit
    {
        /// <summary>
        /// The SI value is value * factor + offset. For example, a factor of 0.001 and an offset of
        /// 0 turn 250 into 0.25.
        /// </summary>
        private double _factorSI, _offsetSI;

        internal MeasuringUnit(string name, int identifier, double factorSI, double offsetSI, int displayDecimals, int editDecimals, bool builtin)
        {
            Name = name;
            Identifier = identifier;
            _factorSI = factorSI;
            _offsetSI = offsetSI;
            DisplayDecimals = displayDecimals;
            EditDecimals = editDecimals;            
            // Only this internal constructor can set BuiltIn to true. The public constructor
            // always passes false.
            BuiltIn = builtin;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasuringUnit"/> class.
        /// </summary>
        /// <param name="name">Name of the unit.</param>
        /// <param name="identifier">Unique unit identifier.</param>
        /// <param name="factorSI">Unit factor to convert to SI unit.</param>
        /// <param name="offsetSI">Unit offset to convert to SI unit.</param>
        /// <param name="displayDecimals">Number of decimals when displaying values.</param>
        /// <param name="editDecimals">Number of decimals when editing values.</param>
        public MeasuringUnit(string name, int identifier, double factorSI, double offsetSI, int displayDecimals, int editDecimals)
            : this(name, identifier, factorSI, offsetSI, displayDecimals, editDecimals, false)
        {
        }

        /// <summary>Gets the unique identifier. Can be shown in dialogs for debug purposes.</summary>
        internal int Identifier { get; private set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the descriptive displayname.
        /// </summary>
        /// <value>
        /// The displayname.
        /// </value>
        public string DisplayName { get { return Resources.ResourceManager.GetString(Name.Replace('.', '_')) ?? ""; } }

        /// <summary>
        /// Gets or sets the number of decimals when the value is displayed in the user interface.
        /// </summary>
        /// <value>The display decimals.</value>
        public int DisplayDecimals { get; set; }

        /// <summary>
        /// Gets or sets the number of editing decimals.
        /// </summary>
        /// <value>The edit decimals.</value>
        public int EditDecimals { get; set; }

        /// <summary>
        /// Gets a value indicating if this is a built in unit.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if built in; otherwise, <c>false</c>.
        /// </value>
        public bool BuiltIn { get; private set; }

        /// <summary>
        /// Converts the specified <paramref name="value"/> to SI unit.
        /// </summary>
        /// <param name="value">The value to be converted.</param>
        /// <returns>The value in SI unit.</returns>
        public double ConvertToSI(double value)
        {
            return value * _factorSI + _offsetSI;
        }

        /// <summary>
        /// Converts the specified <paramref name="value"/> to this unit from SI unit.
        /// </summary>
        /// <param name="value">The value to be converted.</param>
        /// <returns>The converted value.</returns>
        public double ConvertFromSI(double value)
        {
            // Inverse of ConvertToSI. A factor of zero gives infinity or NaN instead of throwing.
            return (value - _offsetSI) / _factorSI;
        }

        /// <summary>
        /// Converts the value string to string from SI without specifying number of decimals (using string format function).
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="numDecimals">The number of decimals to display.</param>
        /// <returns>Display string.</returns>
        public string ConvertFromSIToDisplayString(double value, int numDecimals)
        {
            // Uses the current culture's number format. For example, 0.25 in SI with a factor of
            // 0.001 and 2 decimals gives "250.00".
            return ConvertFromSI(value).ToString("F" + numDecimals);
        }

        /// <summary>
        /// Converts the value to string from SI without specifying number of decimals (using string format function) using DisplayDecimals.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Display string.</returns>
        public string ConvertFromSIToDisplayString(double value)
        {
            return ConvertFromSIToDisplayString(value, DisplayDecimals);
        }

        /// <summary>
        /// Converts the diplay string. Uses Convert.ToDouble.
        /// </summary>
        /// <param name="displayString">The display string.</param>
        /// <returns>Value in SI</returns>
        public double ConvertToSIFromDisplayString(string displayString)
        {
            // Parses with the current culture, so the decimal separator must match the one used
            // for display. Throws FormatException on text that cannot be parsed.
            return ConvertToSI(Convert.ToDouble(displayString));
        }

        /// <summary>
        /// Determines whether the specified display character is valid.
        /// </summary>
        /// <param name="displayCharacter">The display character.</param>
        /// <returns>
        /// 	<c>true</c> if the specified display character is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidDisplayCharacter(char displayCharacter)
        {
            // Checks single characters only, so "1-e-" passes here and is caught by
            // IsValidDisplayString.
            return "0123456789-eE".IndexOf(displayCharacter) != -1 ||
                   NumberFormatInfo.CurrentInfo.NumberDecimalSeparator.IndexOf(displayCharacter) != -1;
        }

        /// <summary>
        /// Determines whether the specified display string is valid.
        /// </summary>
        /// <param name="displayString">The display string.</param>
        /// <returns>
        /// 	<c>true</c> if the specified display string is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidDisplayString(string displayString)
        {
            double dummy;
            return double.TryParse(displayString, out dummy);
        }

        /// <summary>
        /// Converts this object into a string representation.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"></see> that represents this object.
        /// </returns>
        public override string ToString()
        {
            // Shows the localized name, which is empty when no resource exists.
            return DisplayName;
        }
    }

}
