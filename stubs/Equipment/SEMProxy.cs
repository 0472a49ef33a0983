// Stand-in for the SEM column's component: keeps what it is set to and prints each change it is given.
using System;

namespace RENVADOR.Components.SEM
{
    public class SEMProxy
    {
        public bool IsSsd { get; set; }

        // 0x01 is UHR.
        public int LenMode { get; set; }

        public int SsdStigmatorNo { get; set; }
        public double SsdStigmatorVa { get; set; }
        public double SsdStigmatorVb { get; set; }
        public double SsdBeamAlignmentVx { get; set; }
        public double SsdBeamAlignmentVy { get; set; }

        public int SedStigmatorNo { get; set; }
        public double SedStigmatorVa { get; set; }
        public double SedStigmatorVb { get; set; }
        public double SedBeamAlignmentVx { get; set; }
        public double SedBeamAlignmentVy { get; set; }

        public double SsdUhrCoarseFocusCurrent { get; set; }
        public double SsdUhrFineFocusCurrent { get; set; }
        public double SsdHrFineFocusCurrent { get; set; }
        public double SedHrFineFocusCurrent { get; set; }

        public void PerformCoarseVsFineFocus(double coarse, double fine)
        {
            SsdUhrCoarseFocusCurrent = coarse;
            SsdUhrFineFocusCurrent = fine;
            Console.WriteLine($"SEM: SSD UHR focus coarse {coarse} fine {fine}");
        }

        public void PerformHrModeFineFocus(double current)
        {
            if (IsSsd)
            {
                SsdHrFineFocusCurrent = current;
            }
            else
            {
                SedHrFineFocusCurrent = current;
            }
            Console.WriteLine($"SEM: {(IsSsd ? "SSD" : "SED")} HR fine focus {current}");
        }

        // pars: stigmator Va, Vb, beam alignment Vx, Vy.
        public void PerformStigmatorParsSet(int no, double[] pars)
        {
            if (IsSsd)
            {
                SsdStigmatorNo = no;
                SsdStigmatorVa = pars[0];
                SsdStigmatorVb = pars[1];
                SsdBeamAlignmentVx = pars[2];
                SsdBeamAlignmentVy = pars[3];
            }
            else
            {
                SedStigmatorNo = no;
                SedStigmatorVa = pars[0];
                SedStigmatorVb = pars[1];
                SedBeamAlignmentVx = pars[2];
                SedBeamAlignmentVy = pars[3];
            }
            Console.WriteLine($"SEM: {(IsSsd ? "SSD" : "SED")} stigmator {no} Va {pars[0]} Vb {pars[1]}, alignment Vx {pars[2]} Vy {pars[3]}");
        }
    }
}
