/*
 * Defines the contract for single-object graphic frame content: conversion, placement inside a
 * bounding box, writing, and extra attributes that by default write nothing.
 */
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using System.Drawing;
using RallaRen.OpenXmlDrawingShapes;

namespace RallaRen
{
    internal abstract class GraphicFrameChildren
    {
        public abstract void Convert();
        public abstract void SetCoordinates(RectangleF bb);
        public abstract void Write(XmlWriter xmlWriter);
        public virtual void WriteAdditionalInfo(XmlWriter xmlWriter)
        {
        }
    }
}
