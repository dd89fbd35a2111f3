/*
 * Maps processor type IDs to processor service instances resolved from ContainerManager.Instance,
 * and keeps a fixed list of descriptive entries for the two known types. GetProcessor throws
 * NotSupportedException for any other ID. GetProcessorServiceInfo works in the other direction: it
 * matches an instance by its concrete class to its descriptive entry and returns null for null or
 * unrecognised instances. The type IDs in GetProcessor, in the info list and in the reverse lookup
 * have to be kept in step by hand.
 */
using Microsoft.Extensions.Logging;
using Soltelin.DependencyInjection;
using RadZen.ImageInterchange.Engine.Services;
using RadZen.ImageInterchange.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RadZen.ImageInterchange.Engine
{
    public class QueueProcessorServiceRegistry : IQueueProcessorServiceRegistry
    {
        private readonly ILogger<QueueProcessorServiceRegistry> logger;
        /// <summary>
        /// Fixed data that ListProcessorTypes returns directly.
        /// </summary>
        private readonly IEnumerable<QueueProcessorServiceTypeModel> processorTypeInfoList = new List<QueueProcessorServiceTypeModel>()
        {
            new QueueProcessorServiceTypeModel()
            {
                TypeID = "cliniko",
                Name = "Cliniko Processor",
                Description = "Extracts images in JPEG format and uploads them to Cliniko matching on Patient ID retrieved from the DICOM dataset."
            },
            new QueueProcessorServiceTypeModel()
            {
                TypeID = "image-export",
                Name = "Image Export Processor",
                Description = "Extracts images in the configured format and saves them to the configured output directory."
            },
        };

        public QueueProcessorServiceRegistry(ILogger<QueueProcessorServiceRegistry> logger)
        {
            this.logger = logger;
        }

        public IQueueProcessorService GetProcessor(string typeId)
        {
            IQueueProcessorService service;

            // The ID comparison is exact and case-sensitive.
            if (typeId == "cliniko")
                service = ContainerManager.Instance.Resolve<IClinikoProcessorService>();
            else if (typeId == "image-export")
                service = ContainerManager.Instance.Resolve<IImageExportProcessorService>();
            else
                throw new NotSupportedException("Unknown processor type [" + typeId + "].");

            return service;
        }

        public QueueProcessorServiceTypeModel GetProcessorInfo(string typeId)
        {
            // Null when no entry has a matching TypeID.
            return processorTypeInfoList.Where(t => t.TypeID == typeId).FirstOrDefault();
        }

        public QueueProcessorServiceTypeModel GetProcessorServiceInfo(IQueueProcessorService serviceInstance)
        {
            QueueProcessorServiceTypeModel type = null;

            if (serviceInstance != null)
            {
                // Matches on the concrete class, so an instance of any other class implementing
                // the interface yields null.
                if (serviceInstance is ClinikoProcessorService)
                    type = GetProcessorInfo("cliniko");
                else if (serviceInstance is ImageExportProcessorService)
                    type = GetProcessorInfo("image-export");
            }

            return type;
        }

        public IEnumerable<QueueProcessorServiceTypeModel> ListProcessorTypes()
        {
            return processorTypeInfoList;
        }
    }
}
