/*
 * Makes a vertical OxyPlot line annotation draggable by listening to the preview mouse events of
 * the plot view it is given. A press within five x-axis units of the line starts a drag. Each move
 * sets X to the pointer's axis value, clamped to 1..max, and redraws. The release raises LineMoved
 * with the current X. Dispose detaches the three handlers and drops the view.
 */
using System;
using OxyPlot.Wpf;
using System.Windows;
using System.Windows.Input;
using OxyPlot.Annotations;

namespace RentaRa.Models
{
    public class MoveableLineAnnotation : LineAnnotation, IDisposable
    {
        private PlotView plotView;
        private bool isDragging;

        // threashold in axis units away from the line to start dragging
        private const int dragThreshold = 5;

        // min drag value
        private readonly int minLimit = 1;

        // max drag coordinate
        private readonly int maxLimit;

        public event EventHandler<double> LineMoved;

        public MoveableLineAnnotation(PlotView pv, int max)
        {
            this.plotView = pv;
            this.maxLimit = max;

            // Preview events run before the plot's own mouse handling, and these subscriptions
            // keep the annotation reachable from the view until Dispose.
            plotView.PreviewMouseDown += OnMouseDownHanlder;
            plotView.PreviewMouseMove += OnMouseMoveHanlder;
            plotView.PreviewMouseUp += OnMouseUpHanlder;
        }

        private void OnMouseUpHanlder(object sender, MouseButtonEventArgs e)
        {
            // Every release over the view raises LineMoved, whether or not a drag took place.
            isDragging = false;
            OnLineMoved(this.X);
        }

        private void OnMouseDownHanlder(object sender, MouseButtonEventArgs e)
        {
            Point pixelPoint = e.GetPosition(plotView);

            if (Math.Abs(plotView.ActualModel.DefaultXAxis.InverseTransform(pixelPoint.X) - this.X) < dragThreshold
                && this.Type == LineAnnotationType.Vertical)
            {
                isDragging = true;
            }
        }

        private void OnMouseMoveHanlder(object sender, MouseEventArgs e)
        {
            // if the mouse is not being dragged, dont do anything
            if (!isDragging || Type != LineAnnotationType.Vertical)
            {
                return;
            }

            // upate threshold to new value
            Point pixelPoint = e.GetPosition(plotView);
            double val = plotView.ActualModel.DefaultXAxis.InverseTransform(pixelPoint.X);

            // clamp value to min and max limits
            val = Math.Max(minLimit, Math.Min(maxLimit, val));

            this.X = val;
            // redraw graph
            plotView.InvalidatePlot(false);
        }

        public void Dispose()
        {
            plotView.PreviewMouseDown -= OnMouseDownHanlder;
            plotView.PreviewMouseMove -= OnMouseMoveHanlder;
            plotView.PreviewMouseUp -= OnMouseUpHanlder;
            plotView = null;
        }

        protected virtual void OnLineMoved(double value)
        {
            LineMoved?.Invoke(this, value);
        }
    }
}
