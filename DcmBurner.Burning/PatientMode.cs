/*
 * Two ways to handle several patients: combined, or separated per patient.
 */
namespace DcmBurner.Burning;

public enum PatientMode { Combine, SeparatePerPatient }
