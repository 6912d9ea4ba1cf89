/*
 * A plain holder of public fields, with no behavior, for one report element: its text or image,
 * where it sits, how it is styled, its column layout, and whether it starts a new page.
 */
using System;

namespace ZenlaTix
{
    public class ReportObjects
    {
        #region Report Object class
        public string value;
        public float indent;
        public int line;
        public string offsetString;
        public float offset;
        public int textSize;
        public string textAlign;
        public bool bold;
        public float maxWidth;
        public byte[] img;
        public bool scaleImg;
        public string[] columnHeaders;
        public string[] columnOffsets;
        public int columnIndex;
        public bool newPage;
        public float lineLength;

        #endregion
    }
}
