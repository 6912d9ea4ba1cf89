/*
 * Declares a clock-off step for an SRO, optionally narrowed by line and operation.
 */
using System;
using System.Threading.Tasks;

namespace ZenlaTix.Interfaces
{
    public interface IClockOff
    {
       Task<Tuple<bool, bool, string>> Process(string sroNum, int? sroLine = null, int? sroOper = null);
    }
}
