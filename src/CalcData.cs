/*
 * Data holders for the line calculation: PoleData describes one pole with its source row, and
 * SectionData one section between pole indices with its loads and stresses. CalcResult gathers
 * messages, warnings, faulty poles and spans, the output tables and the totals.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SipCalc {
    public class PoleData {
        public int Idx; public string PoleName, Type, Purpose, Stand, Note;
        public double Span, Angle, Load, Height, Mallow, AngleMax;
        public int Inputs, Stands, Struts;
        public bool Anchor;
        /// <summary>
        /// Links the pole back to the DataRow it was read from.
        /// </summary>
        public DataRow Row;
    }

    public class LoadSet { public double G1, G2, G3, G4, G5, G6, G7, Bice, W0, Wice; }

    public class SectionData {
        public int From, To; public double ReducedLength, Len;
        public LoadSet Loading;
        public double SMaxLoad, SMin, SAvg, SWind;
        public string Gov;
    }

    public class CalcResult {
        /// <summary>
        /// The message lists start empty, so callers can add to them without a null check; the
        /// tables and totals stay unset until filled.
        /// </summary>
        public List<string> Msg = new List<string>();
        public List<string> Warn = new List<string>();
        public List<string> BadPoles = new List<string>();
        public List<string> BadSpans = new List<string>();
        public DataTable Sections, Spans, PoleChk, Mount, Elec, Spec, Loads;
        public double TotalLen, DUend; public int PoleCount;
    }
}
