/*
 * Lists the server types a stream can target: Icecast or Shoutcast v1.
 */
namespace RadioEncoder.Core.Models;

public enum ServerType
{
    Icecast,
    ShoutcastV1,
}
