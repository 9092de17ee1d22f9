// Greyscale.ps: the View > Viewport Overrides > Greyscale effect (ViewportOverrideBehavior).
// Shader model ps_2_0 assembly; Greyscale.ps beside it holds these instructions as D3D9 shader
// tokens (little-endian DWORDs, shown after each line). Each pixel's colour becomes its luminance
// with the Rec. 601 weights that RasterDocumentViewModel.Luma uses; alpha is kept. WPF passes
// premultiplied colour, so weighting the premultiplied channels keeps the result premultiplied.
//
// Equivalent HLSL:
//   sampler2D input : register(s0);
//   float4 main(float2 uv : TEXCOORD) : COLOR
//   {
//       float4 c = tex2D(input, uv);
//       c.rgb = dot(c.rgb, float3(0.299, 0.587, 0.114));
//       return c;
//   }

    ps_2_0                                  // FFFF0200
    def c0, 0.299, 0.587, 0.114, 0          // 05000051 A00F0000 3E991687 3F1645A2 3DE978D5 00000000
    dcl t0.xy                               // 0200001F 80000000 B0030000
    dcl_2d s0                               // 0200001F 90000000 A00F0800
    texld r0, t0, s0                        // 03000042 800F0000 B0E40000 A0E40800
    dp3 r0.xyz, r0, c0                      // 03000008 80070000 80E40000 A0E40000
    mov oC0, r0                             // 02000001 800F0800 80E40000
                                            // end: 0000FFFF
