// Stand-in for HybridCLR, which no registry serves. A JIT runtime needs no supplementary AOT metadata,
// so this only checks that the bytes are a CLI image with metadata.
using System;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace HybridCLR
{
    public enum HomologousImageMode { SuperSet }
    public enum LoadImageErrorCode { OK, BAD_IMAGE }

    public static class RuntimeApi
    {
        public static LoadImageErrorCode LoadMetadataForAOTAssembly(byte[] dllBytes, HomologousImageMode mode)
        {
            try
            {
                using var image = new PEReader(ImmutableArray.Create(dllBytes));
                image.GetMetadataReader();
                return LoadImageErrorCode.OK;
            }
            catch (Exception e) when (e is BadImageFormatException || e is InvalidOperationException)
            {
                return LoadImageErrorCode.BAD_IMAGE;
            }
        }
    }
}
