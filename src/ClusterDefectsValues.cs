namespace TorleTo.DataProcessing
{
    #region using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    #endregion

    #region ClusterDefectsValues class

    /// <summary>
    /// cluster defect data parsed according to the rule specified in the defect file
    /// </summary>
    internal class ClusterDefectsValues
    {
        char[] Delimiter_ = new char[] { ',' };

        #region ClusterDefectsValues

        /// <summary>
        /// cluster defect data parsed according to the rule specified in the defect file
        /// </summary>
        /// <param name="defectValues">array of defect specification values</param>
        internal ClusterDefectsValues(String[] defectValues)
        {
            Pixels = new List<Pixel>();
            // Failed stays true unless every field parses; any early return leaves Pixels empty.
            this.Failed = true;

            if (defectValues.Count() < 4)
            {
                return;
            }

            // An empty field makes this index throw rather than fail quietly.
            if (!char.IsDigit(defectValues[0][0]) || !CreateDefectROI.TryParseField(defectValues[0], out _))
            {
                return;
            }

            this.ID = XmlConvert.ToInt32(defectValues[0]);

            if (this.ID < 1)
            {
                return;
            }

            if (!char.IsLetter(defectValues[1][0]))
            {
                return;
            }

            this.DefectType = XmlConvert.ToChar(defectValues[1]);

            if (!char.IsDigit(defectValues[2][0]) || !CreateDefectROI.TryParseField(defectValues[2], out _))
            {
                return;
            }

            this.Column = XmlConvert.ToInt32(defectValues[2]);

            if (!char.IsDigit(defectValues[3][0]) || !CreateDefectROI.TryParseField(defectValues[3], out _))
            {
                return;
            }

            this.Row = XmlConvert.ToInt32(defectValues[3]);

            // Length is optional; without it Length stays 0 and CreatePixelList marks the entry as
            // failed.
            if (defectValues.Count() >= 5)
            {
                if (!char.IsDigit(defectValues[4][0]) || !CreateDefectROI.TryParseField(defectValues[4], out _))
                {
                    return;
                }

                this.Length = XmlConvert.ToInt32(defectValues[4]);
                // A pixel entry may only give a length of 1.
                if ((this.DefectType == 'P' || this.DefectType == 'p') && this.Length != 1)
                {
                    return;
                }
            }

            this.Failed = false;
            CreatePixelList();
        }

        #endregion

        #region CreatePixelList

        /// <summary>
        /// Creating actual pixel values from the given defect information in the defect input file
        /// </summary>
        private void CreatePixelList()
        {
            if (this.Length <= 0)
            {
                this.Failed = true;
                return;
            }

            // Column entries run down rows and row entries run across columns, e.g. column 5, row
            // 2, length 3 gives (5,2), (5,3), (5,4).
            int totalLength = this.Length - 1;
            switch (this.DefectType)
            {
                case 'C':
                case 'c':
                    for (int count = 0; count <= totalLength; count++)
                    {
                        this.Pixels.Add(new Pixel(this.Column, this.Row + count));
                    }
                    break;

                case 'R':
                case 'r':
                    for (int count = 0; count <= totalLength; count++)
                    {
                        this.Pixels.Add(new Pixel(this.Column + count, this.Row));
                    }
                    break;

                case 'P':
                case 'p':
                    this.Pixels.Add(new Pixel(this.Column, this.Row));
                    break;

                // Any other letter fails after Failed was cleared, so it is set again here.
                default:
                    this.Failed = true;
                    break;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the ID
        /// </summary>
        internal int ID { get; private set; }

        /// <summary>
        /// Gets the defect type
        /// </summary>
        internal char DefectType { get; private set; }

        /// <summary>
        /// Gets the column
        /// </summary>
        internal int Column { get; private set; }

        /// <summary>
        /// Gets the Row
        /// </summary>
        internal int Row { get; private set; }

        /// <summary>
        /// Gets the length
        /// </summary>
        internal int Length { get; private set; }

        /// <summary>
        /// Gets the collected pixel Values
        /// </summary>
        internal List<Pixel> Pixels { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the file update operation failed
        /// </summary>
        internal bool Failed { get; private set; }

        #endregion
    }

    #endregion
}
