/*
 * Transaction row for a service order, derived from BaseData without a Table attribute, sorted by
 * order number, line, operation and then transaction date. Quantity is a required decimal, while
 * extended price and price conversion are nullable.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace ZenlaTix
{
    public class TMPSROTransAll: BaseData, IComparable<TMPSROTransAll>
     {
       
        public string SroNum { get; set; }
        public int SroLine { get; set; }
        public int SroOper { get; set; }
        public int NumType { get; set; }
        public DateTime TransDate { get; set; }
        public bool HasDate { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public decimal Qty { get; set; }
        public string PartnerId { get; set; }
        public decimal? ExtPrice { get; set; }
        public bool Posted { get; set; }
        public bool Project { get; set; }
        public bool ProjTran { get; set; }
        public decimal? PriceConv { get; set; }
        public string Type { get; set; }
         


        public int CompareTo(TMPSROTransAll other)
        {
            // Compares four keys in turn: SroNum, then SroLine, then SroOper, then TransDate,
            // reaching each key only when all earlier ones are equal. E.g. same number and line
            // with opers 10 and 20 gives -1 whatever the dates.
            if (System.String.Compare(this.SroNum, other.SroNum) < 0)
            {
                return -1;
            }
            if (System.String.Compare(this.SroNum, other.SroNum) == 0)
            {
                if (this.SroLine < other.SroLine)
                {
                    return  -1;
                }
                if (this.SroLine == other.SroLine)
                {
                    if (this.SroOper < other.SroOper)
                    {
                        return  -1;
                    }
                    if (this.SroOper == other.SroOper)
                    {
                        // DateTime comparison uses ticks only and ignores Kind, so local and UTC
                        // values with equal ticks count as equal.
                        if (this.TransDate < other.TransDate)
                        {
                            return -1;
                        }
                        if (this.TransDate == other.TransDate)
                        {
                            return 0;
                        }
                        return 1;
                    }
                    return 1;
                }
                return 1;
            }
            return 1;
        }
    }
}
