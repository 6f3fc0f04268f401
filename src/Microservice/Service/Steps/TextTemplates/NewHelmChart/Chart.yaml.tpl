apiVersion: v2
name: {{ MicroserviceNameWithoutPostfix | string.downcase }}
description: The {{ ProjectName }} of the {{ SolutionName }} solution
type: application
version: 1.0.0
appVersion: "1.0.0"
