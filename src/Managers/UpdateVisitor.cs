/*
 * Walks the sensor Computer and refreshes every hardware item and its sub-hardware.
 */
using LibreHardwareMonitor.Hardware;

namespace Milevan.Managers
{
    internal class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware)
            {
                subHardware.Accept(this);
            }
        }
    }
}
