/*
 * Holds the currently selected BLE device and service. ClearSelectedState resets only
 * SelectedDevice and leaves SelectedService unchanged.
 */
using Android.Bluetooth;

//New Device Interfaces
using Plugin.BLE.Abstractions.Contracts;

namespace FenveTro.Android
{
    //Stores Server adn Device State
    public class State
    {
        public IDevice SelectedDevice { get; set; }
        public IService SelectedService { get; set; }

        public State()
        {
        }

        protected void ClearSelectedState()
        {
            SelectedDevice = null;
        }
    }
}
