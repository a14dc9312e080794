// Magick.NET 15 renamed two enums the engine was written against (14.x names):
// AlphaOption is now AlphaAction, OrientationType now Orientation; members are unchanged.
global using AlphaOption = ImageMagick.AlphaAction;
global using OrientationType = ImageMagick.Orientation;
