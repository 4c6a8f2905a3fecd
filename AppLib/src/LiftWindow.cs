/*
 * Base window that reports its runtime type's name to ProductStatistics when its content first
 * renders and again after it closes, so every derived window is logged with no extra code.
 */
using System.Windows;
using System;
using System.Linq;

namespace AppLib
{
    public class LiftWindow : Window
    {
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            ProductStatistics.LogWindowShow(GetType().Name.Split('.').Last());
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ProductStatistics.LogWindowClose(GetType().Name.Split('.').Last());
        }
    }
}
