namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// Persistence boundary for the in-game tune state (custom profile per car
    /// and the selected car), independent of the platform's storage.
    /// </summary>
    public interface ICarTuningStore
    {
        /// <summary>True when a custom profile was saved for <paramref name="carId"/>.</summary>
        bool TryLoad(string carId, out CarTuningProfile profile);

        /// <summary>Create-or-replace the custom profile for its carId.</summary>
        void Save(CarTuningProfile profile);

        /// <summary>Drop any saved custom profile, returning that car to stock.</summary>
        void Clear(string carId);

        /// <summary>The car currently driven.</summary>
        string SelectedCarId { get; set; }
    }
}
