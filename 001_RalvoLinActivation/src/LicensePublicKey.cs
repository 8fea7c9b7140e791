namespace RalvoLin.Activation;

/// <summary>The license-signing public key this build trusts.</summary>
public static class LicensePublicKey
{
    /// <summary>A PEM-encoded SubjectPublicKeyInfo RSA public key.</summary>
    public const string Pem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAsvESWofQwsvE9y5yA9BB\n" +
            "MFRGHJ0rUxFpUizKfDb8r9F1NDqgy1DmQtqLdEdwsvdUo2JdeRahRFWtng5zc7VF\n" +
            "SkJ88jO/aXAcdjBAT45ocrSvXTbVz/TixdFiLJG8Qtpz8BeMoyVBEYQWVZM4qS1g\n" +
            "w1R6Bh0yuJX01sD+kjfCpZypRjuyD2SB9j8OfZ0Wbd/ZKZImiRfG0DfR1HV731du\n" +
            "ZXPTJJy5kvEGUiOn0C3mtz+KBsuauV/wbOEeokgKUw81auwoob2YUApxVEV8tS6+\n" +
            "eoDpXU3fJIzgMBYpyHfCuiVBfCv4F8DvxGv3SDX8qfeKnONTnHg9n3YCx6P+pNNU\n" +
            "F759iIx3OCaIIHD9tLMqYdFlXz6Q/dAva2KgkwFM4VAXFGsh+7899Mojm9Bb5jCt\n" +
            "bABkeambPXD0HMshFPn0TwdG3mmBLsIrdHDDVlvJRArQdfARQkna8f0N6CMLmQ0j\n" +
            "Hu1EhxvSNI0J8oHwgcAoufu548D4XLQjROKqW52c7GVdAgMBAAE=\n" +
            "-----END PUBLIC KEY-----";
}
