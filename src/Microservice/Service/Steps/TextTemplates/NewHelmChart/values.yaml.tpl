image:
  repository: "{{ SolutionName | string.downcase }}/{{ MicroserviceNameWithoutPostfix | string.downcase }}"
  tag: "latest"
  pullPolicy: IfNotPresent
