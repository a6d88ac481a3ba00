/*
 * Declares an analyst model profile with range checks, and a record tying document policy,
 * provenance and processing to extraction JSON.
 */
using Ralbevia.Documents;
namespace Ralbevia.Foundation;
public sealed record AnalystModelProfile(string ModelId,string ModelSha256,int MaxOutputTokens=1024,int MaxResponseBytes=65_536,int TimeoutMilliseconds=30000)
{
    public void Validate()
    {
        // Limits: tokens 1–4096, response 128 bytes–256 KiB, timeout 1–120000 ms.
        if(!DocumentContract.Opaque(ModelId,128)||!DocumentContract.IsHash(ModelSha256)||MaxOutputTokens is<1 or>4096||
            MaxResponseBytes is<128 or>256*1024||TimeoutMilliseconds is<1 or>120_000)throw new ContractException("analyst_profile_invalid");
    }
}
public sealed record AnalystDocument(DocumentSourcePolicy Policy,DocumentProvenance Provenance,DocumentProcessingProfile Processing,string ExtractionJson,string ExtractionSha256);
