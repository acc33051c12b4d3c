/// <summary>
/// Holds an RSA public key as a constant string in the XML RSAKeyValue format, with only a modulus
/// and an exponent and no private parameters, in the form RSA classes read through FromXmlString.
/// </summary>
public static class ReleaseKey
{
    public const string Xml = "<RSAKeyValue><Modulus>qz0c8cVDjkghYuAEplnhQ84ZPNm5oUyHAewWAEC5CLgffIA2WilmSPC9854RIXVthRAVl99yUf6sMWoEe6ztjGEWXskVhdPEsbBIw52ejPRtrL+YFINE5kXzerR+kfiLEWybVXaH4iTLhT45qPiE+Rt+M8+QbNNAKV+4rqC2fhOmsFV6+ppVgTIf9uXXm8cUTZB2PfDWoJd0FCsYVUlB8e/wW/zmjeKxPH9ucWKX8fc+O1FMdepHNg139mCcrO50L25SpEIxrqXAMjY7odz/U8ZdjS1QqSJdebimfoPDzkgFL9hCCuqMQ4hmy5//bLixG696Etin6dekRFRoEwColyJQRbCAL8XPQ8SrU7EVOKDBiHTS7lgQsYY+GtjcTq6f0Kxtn7F+JypB1stx+e3Wroi3X2ep4SJflagioNWuiuML4VeUCwqlORAV53hnpkguBctTNtN6+pwNGKCNiImsjcZ9h1TuiQHE6UMGcsI5QWkArsYCDvkg9qNnmxEufe6l</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
