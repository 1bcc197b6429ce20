/*
 * Static helpers that turn setting choices into text and map enums from this namespace onto the
 * control-system primitives. The date, time and increment helpers build the text used for file
 * names, with every number formatted in the invariant culture. The mapping helpers translate one
 * enum member at a time and fall back to a fixed value when no case matches. None of them keeps
 * state, so they can be called in any order.
 */
using System;
using System.Globalization;

using TorleTo.SensingDevices;

using CCI = TorleTo.ControlSystem.Primitives;


namespace TorleTo.DataProcessing.Setting
{
  internal static class Converter
  {
    /// <summary>
    /// Used by the settings that create the date selection strings for the file naming convention.
    /// </summary>
    /// <param name="dateFormat"></param>
    /// <returns>Date string that contains the year month and day in a predefined string format.</returns>
    public static String DateFormatValueConversion( DateFormat dateFormat, Boolean defaultValue )
    {
      DateTime systemTime = new DateTime( 2008, 3, 17 );

      // With defaultValue true the fixed sample date is used, so the output does not follow the
      // clock; otherwise the current local date is taken.
      if ( defaultValue == true )
      {
        systemTime = new DateTime( 2008, 3, 17 );
      }
      else
      {
        systemTime = DateTime.Now;
      }

      switch ( dateFormat )
      {
        case DateFormat.yyyy_mm_dd:
          // The year is unpadded, while month and day are padded to two digits and joined by
          // dashes; for example, month 3 and day 7 give "-03-07" after the year.
          return systemTime.Date.Year.ToString( CultureInfo.InvariantCulture ) + "-" + systemTime.Month.ToString( "00", CultureInfo.InvariantCulture ) + "-" + systemTime.Date.Day.ToString( "00", CultureInfo.InvariantCulture );

        case DateFormat.yyyy_Month_dd:
          // The month name comes from the invariant culture, so it is in English whatever the
          // user's culture. The ToShortDateString/Parse round trip and AddMonths(0) leave the date
          // as it was, and only the MMMM pattern matters.
          return systemTime.Date.Year.ToString( CultureInfo.InvariantCulture ) + " " + DateTime.Parse( systemTime.Date.ToShortDateString() ).AddMonths( 0 ).ToString( "MMMM", CultureInfo.InvariantCulture ) + " " + systemTime.Date.Day.ToString( "00", CultureInfo.InvariantCulture );

        case DateFormat.dd_mm_yyyy:
          return systemTime.Date.Day.ToString( "00", CultureInfo.InvariantCulture ) + "-" + systemTime.Month.ToString( "00", CultureInfo.InvariantCulture ) + "-" + systemTime.Date.Year.ToString( CultureInfo.InvariantCulture );

        case DateFormat.dd_Month_yyyy:
          return systemTime.Date.Day.ToString( "00", CultureInfo.InvariantCulture ) + " " + DateTime.Parse( systemTime.Date.ToShortDateString() ).AddMonths( 0 ).ToString( "MMMM", CultureInfo.InvariantCulture ) + " " + systemTime.Date.Year.ToString( CultureInfo.InvariantCulture );

        case DateFormat.mm_dd_yyyy:
          return systemTime.Date.Month.ToString( "00", CultureInfo.InvariantCulture ) + "-" + systemTime.Date.Day.ToString( "00", CultureInfo.InvariantCulture ) + "-" + systemTime.Date.Year.ToString( CultureInfo.InvariantCulture );

        case DateFormat.Month_dd_yyyy:
          // Unlike the other orders, this one puts a comma and a space before the year.
          return DateTime.Parse( systemTime.Date.ToShortDateString() ).AddMonths( 0 ).ToString( "MMMM", CultureInfo.InvariantCulture ) + " " + systemTime.Date.Day.ToString( "00", CultureInfo.InvariantCulture ) + ", " + systemTime.Date.Year.ToString( CultureInfo.InvariantCulture );

        // An unknown enum value returns this message text instead of throwing.
        default:
          return "no date format found";
      }
    }


    /// <summary>
    /// Used by the settings that create the time selection strings for the file naming convention.
    /// </summary>
    /// <param name="timeFormat"></param>
    /// <returns>Time string that contains the hour minute and second in a predefined string format.</returns>
    public static String TimeFormatValueConversion( TimeFormat timeFormat, Boolean defaultValue )
    {
      DateTime systemTime = DateTime.Now;

      // The en-US calendar is used only to build the default time below.
      CultureInfo ci = new CultureInfo( "en-US" );
      System.Globalization.Calendar myCal = ci.Calendar;

      // Only the default path swaps in a fixed time; otherwise the current local time is kept.
      if ( defaultValue == true )
      {
        systemTime = new DateTime( 2008, 3, 17, 0, 15, 36, 0, myCal );
      }

      switch ( timeFormat )
      {
        case TimeFormat.hh_mm_ss_24hr:
          // Each part is padded to two digits and joined with underscores, so hour 9, minute 5 and
          // second 3 give "09_05_03".
          return systemTime.Hour.ToString( "00", CultureInfo.InvariantCulture ) + "_" + systemTime.Minute.ToString( "00", CultureInfo.InvariantCulture ) + "_" + systemTime.Second.ToString( "00", CultureInfo.InvariantCulture );

        case TimeFormat.hh_mm_ss_ampm:
          // The hh pattern gives the 12-hour hour, so hour 13 becomes "01" and hour 0 becomes
          // "12", and tt appends the invariant AM or PM designator. Minutes and seconds are read
          // from systemTime directly, because the short time string drops the seconds.
          return DateTime.Parse( systemTime.ToShortTimeString() ).AddHours( 0 ).ToString( "hh", CultureInfo.InvariantCulture ) + "_" + systemTime.Minute.ToString( "00", CultureInfo.InvariantCulture ) + "_" + systemTime.Second.ToString( "00", CultureInfo.InvariantCulture ) + "_" + DateTime.Parse( systemTime.ToLongTimeString() ).ToString( "tt", CultureInfo.InvariantCulture );

        default:
          return "no time format found";
      }
    }


    /// <summary>
    /// Converts the incrementing value to string with x amount of leading zeros based on the preset.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="digits"></param>
    /// <returns>Incrementing value starting value 1.</returns>
    public static String IncrementFormatValueConversion( Int32 start, Int32 digits )
    {

      // Digit counts from 1 to 6 select a zero-padded pattern; for example, start 7 with 3 digits
      // gives "007". A start wider than the pattern is printed in full, so 1234 with 2 digits
      // stays "1234". Any other digit count returns message text.
      switch ( digits )
      {
        case 1:
          return start.ToString( CultureInfo.InvariantCulture );

        case 2:
          return start.ToString( "00", CultureInfo.InvariantCulture );

        case 3:
          return start.ToString( "000", CultureInfo.InvariantCulture );

        case 4:
          return start.ToString( "0000", CultureInfo.InvariantCulture );

        case 5:
          return start.ToString( "00000", CultureInfo.InvariantCulture );

        case 6:
          return start.ToString( "000000", CultureInfo.InvariantCulture );

        default:
          return "no increment format found";
      }
    }

    /// <summary>
    /// Converts the ReadoutOrientation mask into an ImageOrientation item.
    /// </summary>
    /// <param name="orientation"></param>
    /// <returns>ImageOrientation</returns>
    public static ImageOrientation ConvertOrientationMasktoOrientation( ReadoutOrientation orientation )
    {

      // Each of the four readout directions maps to the image direction of the same name.
      if ( orientation == ReadoutOrientation.Up )
      {
        return ImageOrientation.Up;
      }
      else if ( orientation == ReadoutOrientation.Down )
      {
        return ImageOrientation.Down;
      }
      else if ( orientation == ReadoutOrientation.Left )
      {
        return ImageOrientation.Left;
      }
      else if ( orientation == ReadoutOrientation.Right )
      {
        return ImageOrientation.Right;
      }

      // Any other value falls back to Up rather than throwing.
      return ImageOrientation.Up;

    }

    public static CCI.ConstraintScope DataProcessingToExperimentScope( ConstraintScope constraintScope )
    {
      if ( constraintScope == ConstraintScope.Independent )
      {
        return CCI.ConstraintScope.Independent;
      }
      else if ( constraintScope == ConstraintScope.Dependent )
      {
        return CCI.ConstraintScope.Dependent;
      }
      // Scopes other than Independent and Dependent map to UninitializedEnum; the severity and
      // access mappings below follow the same pattern.
      return CCI.ConstraintScope.UninitializedEnum;
    }

    public static CCI.ConstraintSeverity DataProcessingToExperimentSeverity( ConstraintSeverity constraintSeverity )
    {
      if ( constraintSeverity == ConstraintSeverity.Error )
      {
        return CCI.ConstraintSeverity.Error;
      }
      else if ( constraintSeverity == ConstraintSeverity.Warning )
      {
        return CCI.ConstraintSeverity.Warning;
      }

      return CCI.ConstraintSeverity.UninitializedEnum;
    }

    public static CCI.ValueAccess DataProcessingToExperimentValueAccess( ValueAccess access )
    {
      if ( access == ValueAccess.ReadOnly )
      {
        return CCI.ValueAccess.ReadOnly;
      }
      else if ( access == ValueAccess.ReadWrite )
      {
        return CCI.ValueAccess.ReadWrite;
      }

      return CCI.ValueAccess.UninitializedEnum;
    }

    public static CCI.SettingDynamics DataProcessingToExperimentSettingDynamics( SettingDynamics dynamics )
    {
      // Flags are tested one by one and rebuilt in the target enum, so Value plus Constraint in
      // the input gives Value plus Constraint out. Input bits other than these three are dropped.
      CCI.SettingDynamics outputDynamics = CCI.SettingDynamics.None;

      if ( dynamics == SettingDynamics.None )
      {
        return CCI.SettingDynamics.None;
      }
      if ( ( dynamics & SettingDynamics.Value ) != 0 )
      {
        outputDynamics = CCI.SettingDynamics.Value;
      }
      if ( ( dynamics & SettingDynamics.IsRelevant ) != 0 )
      {
        outputDynamics |= CCI.SettingDynamics.IsRelevant;
      }
      if ( ( dynamics & SettingDynamics.Constraint ) != 0 )
      {
        outputDynamics |= CCI.SettingDynamics.Constraint;
      }

      return outputDynamics;
    }
  }
}
