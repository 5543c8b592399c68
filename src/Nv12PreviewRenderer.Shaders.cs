using Vortice.Direct3D11;

namespace CalneLio;

public sealed partial class Nv12PreviewRenderer
{
    /// <summary>
    /// Shaders, sampler and the pixel shader's constants. The producer publishes limited-range
    /// BT.709, so UseBt709 = 1 and FullRange = 0.
    /// </summary>
    private void CreateShadersAndState()
    {
        _vs = _device!.CreateVertexShader(CompileShader(VertexShaderSource, "VSMain", "vs_5_0"));
        _ps = _device.CreatePixelShader(CompileShader(PixelShaderSource, "PSMain", "ps_5_0"));
        _sampler = _device.CreateSamplerState(SamplerDescription.LinearClamp);
        // UseBt709, FullRange and the two padding words: one 16-byte register.
        _cbuffer = _device.CreateBuffer(new uint[] { 1, 0, 0, 0 }, BindFlags.ConstantBuffer);
    }
}
