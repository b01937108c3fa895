/*
 * Label layout choices and the states a Rimage job can report.
 */
namespace DcmBurner.Core.Publishing;

public enum RimageLabelMode { SinglePatient, MultiPatient }
public enum RimageJobState { Unknown, Queued, Preparing, Imaging, ImageCompleted, Waiting, Recording, Printing, CancelRequested, Completed, Cancelled, Failed }
