// WeightView names the core's enums as "Enums.MeasurementType" without importing them; this alias resolves that name.
global using Enums = FenveTro.MVVM.Enums;
