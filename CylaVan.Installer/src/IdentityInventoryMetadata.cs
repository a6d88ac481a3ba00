/*
 * Immutable records describing inventoried native keys and certificates, each with its source
 * associations and a status; the top-level record also carries an identity removal authorization
 * string.
 */
using System;
using CylaVan.Windows;
using Ralbevia.Foundation;

namespace CylaVan.Installer;

sealed record IdentityAssociation(SourceScope Scope,string SourceKeyId,
  Guid? OperationId);
sealed record KeyInventoryMetadata(NativeKeyIdentity Key,
  IdentityAssociation[] Associations,bool ForeignCertificateReference,
  string Status);
sealed record CertificateInventoryMetadata(NativeCertificateIdentity Certificate,
  IdentityAssociation[] Associations,string Status);
sealed record IdentityInventoryMetadata(KeyInventoryMetadata[] Keys,
  CertificateInventoryMetadata[] Certificates,string Status,
  string IdentityRemovalAuthorization);
