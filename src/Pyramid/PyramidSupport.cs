namespace Rendario.Applications.Common.PyramidSupport
{
	// Named by the grayscale tile providers; it holds no types.
}
