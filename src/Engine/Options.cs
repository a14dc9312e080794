/*
 * Enumerates choices for collisions, item progress, metadata, output format and place, resizing
 * and sorting; with no explicit values, each first member is zero and the default.
 */
namespace Photoport.Engine;

public enum Collision { Rename, Overwrite, Skip }

public enum ItemState { Waiting, Working, Done, Skipped, Failed }

public enum MetaMode { Keep, RemoveLocation, RemoveAll }

public enum OutFormat { Jpeg, Png, Webp, Avif, Tiff, Bmp, Gif, Pdf }

public enum OutputPlace { Subfolder, SameFolder, Custom }

public enum ResizeMode { None, LongEdge, Percent, Fit }

public enum SortOrder { NewestFirst, OldestFirst, Name, Largest }
