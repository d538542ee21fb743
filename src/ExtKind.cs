/*
 * FsGlue maps the ids ext2, ext3 and ext4 onto these three members.
 */
namespace Galnevan;

public enum ExtKind
{
    Ext2 = 0,
    Ext3 = 1,
    Ext4 = 2,
}
