/*
 * Byte-backed render formats numbered from 1, so the default value 0 names no member.
 */
namespace Cyrilia.WhatsApp.Application.Rendering;

public enum RenderOutputFormat : byte { Png = 1, Pdf = 2 }
