/*
 * A list row showing a car's name and picture, both set once in the constructor.
 */
using System.Windows.Controls;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class CarListViewItem : UserControl
    {
        public CarListViewItem(Car car)
        {
            InitializeComponent();
            lblCarName.Text = car.CarName;
            imgCar.Source = App.GetImageStream(car.Image);
        }
    }
}
