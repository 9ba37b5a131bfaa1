// Tints one grayscale channel image (ChannelCorrelationEffect, target ps_2_0).
// Registers follow the effect's dependency properties: s0 Input; c0 MainColor, c1 PixelMin,
// c2 PixelMax, c3 Gamma, c4 IsInverted, c5 PixelDepth, c6 ZeroIsTransparent, c7 NumColorMaps,
// c8 to c15 the colour maps as (colour, params) pairs, c16 IsAdditive.

sampler2D Input : register(s0);

float4 MainColor : register(c0);
float PixelMin : register(c1);
float PixelMax : register(c2);
float Gamma : register(c3);
float IsInverted : register(c4);
float PixelDepth : register(c5);
float ZeroIsTransparent : register(c6);
float NumColorMaps : register(c7);
float4 ColorMap1Color : register(c8);
float4 ColorMap1Params : register(c9);
float4 ColorMap2Color : register(c10);
float4 ColorMap2Params : register(c11);
float IsAdditive : register(c16);

float4 main(float2 uv : TEXCOORD) : COLOR
{
	float4 pixel = tex2D(Input, uv);

	// An 8-bit sample is the gray level. A 16-bit sample arrives widened into a 32-bit pixel:
	// its low byte in blue, its high byte in green, and 0xFF in red and alpha.
	float sample16 = (pixel.g * 65280.0 + pixel.b * 255.0) / 65535.0;
	float value = (PixelDepth > 8.0) ? sample16 : pixel.r;

	// The window PixelMin..PixelMax (fractions of the maximum pixel value) is stretched to
	// 0..1, then shaped by Gamma and optionally inverted.
	float intensity = saturate((value - PixelMin) / (PixelMax - PixelMin));
	intensity = pow(intensity, Gamma);
	intensity = lerp(intensity, 1.0 - intensity, IsInverted);

	float3 rgb = MainColor.rgb * intensity;

	// Colour bands, params x to y as fractions of the maximum pixel value and z 1 for solid:
	// a solid band is drawn flat in its colour, any other band in its colour scaled by the
	// intensity. The caller sends at most two bands; the second is drawn over the first.
	float2 low = float2(ColorMap1Params.x, ColorMap2Params.x);
	float2 high = float2(ColorMap1Params.y, ColorMap2Params.y);
	float2 used = (float2(0.5, 1.5) < NumColorMaps) ? 1.0 : 0.0;
	float2 inBand = (value >= low && value <= high) ? used : 0.0;
	float2 shade = intensity + (1.0 - intensity) * float2(ColorMap1Params.z, ColorMap2Params.z);
	rgb = lerp(rgb, ColorMap1Color.rgb * shade.x, inBand.x);
	rgb = lerp(rgb, ColorMap2Color.rgb * shade.y, inBand.y);

	// rgb is the light the channel gives, so it is already the premultiplied colour WPF expects.
	// An opaque channel covers what lies under it; an additive one covers only as much as its
	// brightest component, so its dark pixels let the layers under it show. ZeroIsTransparent
	// makes pixels whose value is 0 fully transparent.
	float alpha = lerp(1.0, max(rgb.r, max(rgb.g, rgb.b)), IsAdditive);
	float shown = (value <= 0.0 && ZeroIsTransparent > 0.5) ? 0.0 : 1.0;
	return float4(rgb, alpha) * shown;
}
