// Draws an overlay over a base image (SmartOverlayEffect, target ps_2_0).
// Registers follow the effect's dependency properties: s0 Input, the base image; s1 Overlay.
// Where the overlay is transparent the base image shows through unchanged.

sampler2D Input : register(s0);
sampler2D Overlay : register(s1);

float4 main(float2 uv : TEXCOORD) : COLOR
{
	float4 baseColor = tex2D(Input, uv);
	float4 overlay = tex2D(Overlay, uv);
	// Colours are premultiplied, so "over" is overlay + baseColor * (1 - overlay.a).
	return overlay + baseColor * (1.0 - overlay.a);
}
