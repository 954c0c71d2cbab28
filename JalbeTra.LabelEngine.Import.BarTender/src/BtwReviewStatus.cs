/*
 * Declares BtwReviewStatus, a plain enumeration of four review states.
 */
namespace JalbeTra.LabelEngine.Import.BarTender;

public enum BtwReviewStatus { Automatic, Review, Unresolved, Skipped }
